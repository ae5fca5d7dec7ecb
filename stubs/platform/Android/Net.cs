// Stand-in for the Android.Net part of the Android platform (android.net.Uri): written here from
// the app's callers, not the real library.
namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string text;

        private Uri(string text)
        {
            this.text = text;
            System.Text.RegularExpressions.Match scheme = System.Text.RegularExpressions.Regex.Match(text, "^([A-Za-z][A-Za-z0-9+.-]*):");
            if (scheme.Success) Scheme = scheme.Groups[1].Value;
            string rest = text.Substring(scheme.Length);
            int end = rest.IndexOfAny(new[] { '?', '#' });
            if (end >= 0) rest = rest.Substring(0, end);
            if (rest.StartsWith("//"))
            {
                rest = rest.Substring(2);
                int pathStart = rest.IndexOf('/');
                Authority = pathStart < 0 ? rest : rest.Substring(0, pathStart);
                rest = pathStart < 0 ? "" : rest.Substring(pathStart);
                string host = Authority.Substring(Authority.LastIndexOf('@') + 1);
                int port = host.LastIndexOf(':');
                Host = port >= 0 && !host.EndsWith("]") ? host.Substring(0, port) : host;
            }
            // An opaque URI such as mailto:x gets the text after the scheme as its path, unlike
            // Android, which gives null as an opaque URI's path.
            Path = System.Uri.UnescapeDataString(rest);
        }

        internal string Scheme { get; }
        internal string Authority { get; }
        internal string Host { get; }
        internal string Path { get; }

        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new System.ArgumentNullException(nameof(uriString)));

        public override string ToString() => text;
    }
}

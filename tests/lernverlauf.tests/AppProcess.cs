using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lernverlauf.tests
{
    /// <summary>
    /// The app, started the way stubs/launcher starts it, in a home folder of its own, answering on
    /// http://127.0.0.1:8001.
    /// </summary>
    public sealed class AppProcess : IDisposable
    {
        public const string BaseUrl = "http://127.0.0.1:8001";

        private readonly Process process;
        private readonly List<string> output = new List<string>();

        public string Home { get; }

        public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(60) };

        private readonly bool ownsHome;

        public AppProcess() : this(NewHome(), true, new string[0])
        {
        }

        private AppProcess(string home, bool ownsHome, string[] launcherArgs)
        {
            this.ownsHome = ownsHome;
            Home = home;
            Directory.CreateDirectory(Home);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(LauncherPath());
            foreach (var arg in launcherArgs)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["HOME"] = Home;
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            WaitForLog("WebView http://127.0.0.1:8001/html/");
        }

        /// <summary>Starts the app with these launcher options.</summary>
        public static AppProcess Start(params string[] launcherArgs)
        {
            return new AppProcess(NewHome(), true, launcherArgs);
        }

        /// <summary>
        /// Starts the app with a config.xml in its home: the base config (the plain Assets/config.xml
        /// when none is given) with these settings, XML elements that add to it or replace its value.
        /// </summary>
        public static AppProcess StartWithSettings(string settings, string baseConfig = null, params string[] launcherArgs)
        {
            var home = NewHome();
            Directory.CreateDirectory(home);
            var config = XElement.Load(baseConfig ?? Path.Combine(RepositoryPath(), "src", "lernverlauf", "android", "Assets", "config.xml"));
            foreach (var setting in XElement.Parse("<settings>" + settings + "</settings>").Elements())
            {
                config.SetElementValue(setting.Name, setting.Value);
            }
            var file = Path.Combine(home, "config.xml");
            config.Save(file);
            return new AppProcess(home, true, launcherArgs.Concat(new[] { "--config", file }).ToArray());
        }

        /// <summary>A home folder of its own, for apps started one after another in it.</summary>
        public static string NewHome()
        {
            return Path.Combine(Path.GetTempPath(), "lernverlauf-test-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>Starts the app again in the home folder of an earlier run, which it keeps.</summary>
        public static AppProcess StartIn(string home, params string[] launcherArgs)
        {
            return new AppProcess(home, false, launcherArgs);
        }

        /// <summary>The installed database, in the app's internal storage.</summary>
        public string DatabasePath => Path.Combine(Home, "Documents", "lernverlauf.s3db");

        public List<string> Output
        {
            get { lock (output) return output.ToList(); }
        }

        public bool HasExited => process.HasExited;

        /// <summary>Waits up to 30 seconds for the app to end, and tells whether it did.</summary>
        public bool Exits()
        {
            return process.WaitForExit(30000);
        }

        /// <summary>Waits until a console line contains the text, and returns that line.</summary>
        public string WaitForLog(string text, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                var line = Output.FirstOrDefault(l => l.Contains(text));
                if (line != null)
                {
                    return line;
                }
                if (process.HasExited && !Output.Any(l => l.Contains(text)))
                {
                    break;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no log line with '" + text + "':\n" + string.Join("\n", Output));
        }

        /// <summary>Sends the request; body is sent as the pages send it (form fields or JSON).</summary>
        public HttpResponseMessage Send(HttpMethod method, string path, string body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
            }
            return Http.SendAsync(request).Result;
        }

        public string Get(string path)
        {
            return Read(HttpMethod.Get, path, null);
        }

        public string Post(string path, string body)
        {
            return Read(HttpMethod.Post, path, body);
        }

        private string Read(HttpMethod method, string path, string body)
        {
            var response = Send(method, path, body);
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, method + " " + path + " answered " + (int)response.StatusCode + ": " + text);
            return text;
        }

        /// <summary>Stops the app as the system would kill it.</summary>
        public void Kill()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }
        }

        private static string LauncherPath()
        {
            return Path.Combine(RepositoryPath(), "stubs", "launcher", "bin", Configuration(), "net10.0", "launcher.dll");
        }

        /// <summary>The build configuration the tests were built with (Debug or Release).</summary>
        public static string Configuration()
        {
            return new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        }

        public static string RepositoryPath()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "lernverlauf.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public void Dispose()
        {
            Kill();
            Http.Dispose();
            if (ownsHome)
            {
                try
                {
                    Directory.Delete(Home, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppProcess>
    {
    }
}

/*
 * Reads embedded resources from an assembly file named after the resource base, loading that
 * assembly on every call. A URL maps to the manifest name by joining it to the base with dots. For
 * example, base App and url Frontend/pdf/begleitheft.pdf give App.Frontend.pdf.begleitheft.pdf.
 */
using System;
using System.Net.Http;
using System.Text;
using vtortola.WebSockets;
using vtortola.WebSockets.Rfc6455;
using protokoll.backend.Backend.Util;
using System.Reflection;
using System.IO;

namespace protokoll.backend.Backend.Webservice
{
    public class DllResourceLoader : IResourceLoader
    {
        private string ResourceBase { get; set; }

        public DllResourceLoader(string resourceBase)
        {
            ResourceBase = resourceBase;
        }
        public byte[] ReadRessource(string url)
        {
            try
            {
                var dllAssembly = Assembly.LoadFrom(ResourceBase + ".dll");
                var resource = dllAssembly.GetManifestResourceStream(ResourceBase + "." + url.Replace("/",@"."));

                if (resource != null)
                {
                    var br = new BinaryReader(resource);
                    var data = br.ReadBytes((int)resource.Length);

                    return data;
                }
            }
            catch (System.Exception e)
            {
                LoggingServices.Log(e.Message + "\n" + e.StackTrace);
            }

            // When the resource is missing or loading fails, the URL itself is returned as bytes
            // instead of an error. Callers cannot tell this fallback apart from real content.
            return Encoding.Default.GetBytes(url);
        }

        public string ReadText(string url)
        {
            try
            {
                var dllAssembly = Assembly.LoadFrom(ResourceBase + ".dll");
                var resource = dllAssembly.GetManifestResourceStream(ResourceBase + "." + url.Replace("/", @"."));

                if (resource != null)
                {
                    var sr = new StreamReader(resource);
                    var content = sr.ReadToEnd();

                    return content;
                }
            }
            catch (System.Exception e)
            {
                LoggingServices.Log(e.Message + "\n" + e.StackTrace);
            }

            // Uses the same fallback as ReadRessource. For config.xml it returns the bare name,
            // which then fails XML parsing in ConfigurationServices.
            return url;
        }


    }
}

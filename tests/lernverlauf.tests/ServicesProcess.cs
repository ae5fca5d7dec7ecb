/*
 * Starts the services build as a separate dotnet process for one test, optionally seeded from a
 * given file, and blocks in the constructor until GET / answers with a success status. Http is
 * bound to that base address and serves both the readiness poll and the test's own calls, such as
 * reading State. Dispose kills the process tree before disposing Http, so an instance belongs in a
 * using block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace lernverlauf.tests
{
    /// <summary>
    /// stubs/services, the stand-in for the outside servers, on http://127.0.0.1:8095 for one test.
    /// </summary>
    public sealed class ServicesProcess : IDisposable
    {
        public const string BaseUrl = "http://127.0.0.1:8095";

        private readonly Process process;

        public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri(BaseUrl) };

        /// <summary>The stand-in for this machine, seeded from seed.json beside it or the given file.</summary>
        public ServicesProcess(string seed = null)
        {
            // Both streams are redirected and drained below by empty handlers with asynchronous
            // reads, so the child's output is thrown away without its pipe buffers filling up.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(Folder, "services.dll"));
            if (seed != null)
            {
                info.ArgumentList.Add("--seed");
                info.ArgumentList.Add(seed);
            }
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Connection failures surface from .Result as AggregateException; they are swallowed
            // only while the 30-second deadline has not passed and the process still runs,
            // otherwise the exception leaves the constructor.
            var end = DateTime.Now.AddSeconds(30);
            while (true)
            {
                try
                {
                    if (Http.GetAsync("/").Result.IsSuccessStatusCode)
                    {
                        break;
                    }
                }
                catch (AggregateException) when (DateTime.Now < end && !process.HasExited)
                {
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>The stand-in's build output, with its seed.json.</summary>
        public static string Folder => Path.Combine(AppProcess.RepositoryPath(), "stubs", "services", "bin", AppProcess.Configuration(), "net10.0");

        /// <summary>What arrived so far (GET /_state).</summary>
        public JObject State => JObject.Parse(Http.GetStringAsync("/_state").Result);

        public void Dispose()
        {
            if (!process.HasExited)
            {
                // Passing true kills the child processes as well; waiting afterwards makes sure
                // the process has ended before the next instance starts.
                process.Kill(true);
                process.WaitForExit();
            }
            Http.Dispose();
        }
    }
}

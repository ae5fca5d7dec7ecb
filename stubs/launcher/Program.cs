// Stand-in for the Android launcher: it does the launcher's part and no more. It starts the app's
// main thread and launches the MainLauncher activity with an intent built from the options, and
// runs until the app quits. The app's own log file is echoed to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Content;
using StandIn;

namespace Launcher
{
    public static class Program
    {
        private const string Usage = "usage: launcher [--data JSON] [--data-uri URI] [--package NAME]... [--deny PERMISSION]... [--config FILE]";

        public static int Main(string[] args)
        {
            var intent = new Intent();
            for (var i = 0; i < args.Length; i++)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--data": intent.PutExtra("data", value); break;
                    case "--data-uri": intent.SetData(Android.Net.Uri.Parse(value)); break;
                    case "--package": AndroidDevice.InstalledPackages.Add(value); break;
                    case "--deny": AndroidDevice.DeniedPermissions.Add(value); break;
                    case "--config": AndroidDevice.AssetOverrides["config.xml"] = Path.GetFullPath(value); break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
                if (value == null)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                i++;
            }

            // the app's internal storage (its database, and its log with useinternalfilestore)
            var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify);
            Directory.CreateDirectory(personal);
            var external = Environment.GetEnvironmentVariable("ANDROID_EXTERNAL_STORAGE");
            if (string.IsNullOrEmpty(external))
            {
                external = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "sdcard");
            }
            EchoLog(new List<string> { Path.Combine(external, "Download", "obvovik_log.txt"), Path.Combine(personal, "obvovik_log.txt") });

            AppDomain.CurrentDomain.ProcessExit += (sender, e) => EchoNewLines();
            // Main blocks here until the app's main loop ends, so the launcher exits together with
            // the app; a real Android launcher only sends the intent and keeps running while the
            // app lives in its own process.
            AndroidDevice.Run(typeof(lernverlauf.android.MainActivity).Assembly, intent);
            EchoNewLines();
            return 0;
        }

        private static readonly Dictionary<string, long> LogPositions = new Dictionary<string, long>();

        private static void EchoLog(List<string> files)
        {
            foreach (var file in files)
            {
                LogPositions[file] = File.Exists(file) ? new FileInfo(file).Length : 0;
            }
            new Thread(() =>
            {
                while (true)
                {
                    EchoNewLines();
                    Thread.Sleep(100);
                }
            }) { IsBackground = true }.Start();
        }

        private static void EchoNewLines()
        {
            lock (LogPositions)
            {
                foreach (var file in new List<string>(LogPositions.Keys))
                {
                    if (File.Exists(file) && new FileInfo(file).Length > LogPositions[file])
                    {
                        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            stream.Seek(LogPositions[file], SeekOrigin.Begin);
                            var data = new MemoryStream();
                            stream.CopyTo(data);
                            LogPositions[file] += data.Length;
                            Console.Write(System.Text.Encoding.UTF8.GetString(data.ToArray()));
                            Console.Out.Flush();
                        }
                    }
                }
            }
        }
    }
}

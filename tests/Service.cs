using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = -1)]

namespace com.quavilor.tv.hotkey_service.Tests
{
    /// <summary>
    /// Runs the built service as a process, as the README's start command does, on a host folder of
    /// its own.
    /// </summary>
    internal static class Service
    {
        internal static string NewHost(params (string file, string text)[] files)
        {
            string host = Directory.CreateTempSubdirectory("hotkey").FullName;
            foreach ((string file, string text) in files)
            {
                File.WriteAllText(Path.Combine(host, file), text + "\n");
            }
            return host;
        }

        internal static Process Start(string host)
        {
            var startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "com.quavilor.tv.hotkey_service.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            startInfo.Environment["TIZEN_HOST_DIR"] = host;
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Hands the service the request lines and returns the lines that it printed until it exited.
        /// </summary>
        internal static string[] Run(string host, params string[] requests)
        {
            using Process service = Start(host);
            foreach (string request in requests)
            {
                service.StandardInput.WriteLine(request);
            }
            service.StandardInput.Close();
            string output = service.StandardOutput.ReadToEnd();
            Assert.True(service.WaitForExit(60000));
            Assert.Equal(0, service.ExitCode);
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace FireAlarm.Tests
{
    /// <summary>
    /// The FireAlarmTcp program started as a process, as users start it, with its output collected.
    /// </summary>
    public sealed class ProgramProcess : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public ProgramProcess(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FireAlarmTcp.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            process = new Process { StartInfo = info };
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (lines) return string.Join("\n", lines); }
        }

        public bool HasExited(int timeoutMs)
        {
            bool exited = process.WaitForExit(timeoutMs);
            if (exited)
                process.WaitForExit();
            return exited;
        }

        /// <summary>
        /// Waits until a line of output contains the text.
        /// </summary>
        public void WaitForLine(string text)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 10000)
            {
                lock (lines)
                {
                    if (lines.Exists(line => line.Contains(text)))
                        return;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("no output line with '" + text + "' in:\n" + Output);
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }
}

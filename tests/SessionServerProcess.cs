/*
 * Starts SessionServer.dll under dotnet with the given arguments and queues each stdout line in a
 * BlockingCollection from the output event thread. The constructor blocks until the LINK line
 * arrives and parses Root and SessionId from it, so both are set once it returns. WaitFor consumes
 * lines in order, so any line it skips while looking for a prefix is gone for later calls. Send
 * writes commands to stdin, and Dispose kills the process and waits for its exit.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CyriRio.WebSigner.Tests
{
    /// <summary>
    /// Runs the session server stand-in (stubs/SessionServer) on a free loopback port and reads its log.
    /// </summary>
    internal sealed class SessionServerProcess : IDisposable
    {
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public SessionServerProcess(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SessionServer.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine, and reading only begins there,
            // so no line is lost.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();

            // LINK asdwebsigner://v1/2.0.0.0/http://127.0.0.1:PORT/ SESSIONID en-US
            var link = WaitFor("LINK ").Split(' ');
            Root = new Uri(link[1].Substring("asdwebsigner://v1/2.0.0.0/".Length));
            SessionId = link[2];
        }

        public Uri Root { get; }

        public string SessionId { get; }

        /// <summary>The next log line that starts with the prefix, skipping others.</summary>
        public string WaitFor(string prefix, int seconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The remaining time is recomputed on every pass and clamped at zero; after a wait of
            // 10 of 15 seconds, at most 5 are left, and past the deadline only lines already
            // queued are taken.
            while (lines.TryTake(out var line, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (line.StartsWith(prefix))
                {
                    return line;
                }
            }
            throw new TimeoutException("the server did not log " + prefix);
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            // Flushed so the server reads the command at once.
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            // Waiting for the exit lets a later server bind the same port, which
            // SignSendsVerifiedSignaturesAndRemembersTheCertificate does.
            process.WaitForExit();
            process.Dispose();
        }
    }
}

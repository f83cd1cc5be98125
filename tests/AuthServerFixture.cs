using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace BlueprintCentral.Authentication.Tests
{
    /// <summary>
    /// Runs the stand-in service on the root URL of the test settings, and reads what it prints
    /// </summary>
    public class AuthServerFixture : IDisposable
    {
        private Process server;
        private List<string> output = new List<string>();

        /// <summary>
        /// Starts the stand-in and waits until it listens
        /// </summary>
        public AuthServerFixture()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AuthServer.dll"));
            start.ArgumentList.Add(ConfigurationManager.AppSettings["BlueprintCentralRootURL"]);
            start.RedirectStandardOutput = true;
            server = Process.Start(start);
            server.OutputDataReceived += (sender, e) =>
            {
                lock (output)
                {
                    output.Add(e.Data ?? String.Empty);
                }
            };
            server.BeginOutputReadLine();
            WaitFor("^listening on ");
        }

        /// <summary>
        /// Waits for a line of the stand-in's output to match the pattern, and returns the match
        /// </summary>
        public Match WaitFor(string pattern)
        {
            for (int tries = 0; tries < 100; tries++)
            {
                lock (output)
                {
                    Match match = output.ConvertAll(line => Regex.Match(line, pattern)).Find(m => m.Success);
                    if (match != null)
                    {
                        return match;
                    }
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("the stand-in printed no line matching " + pattern);
        }

        /// <summary>
        /// Stops the stand-in
        /// </summary>
        public void Dispose()
        {
            server.Kill();
            server.Dispose();
        }
    }
}

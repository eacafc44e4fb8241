/*
 * Runs the IBSng panel script under python3 as a child process and routes WebRequest traffic
 * through it as the default proxy, for as long as the fixture lives. Dispose ends that process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace MineTor.Tests
{
    /// <summary>
    /// Starts the IBSng user panel stand-in (stubs/ibsng) on a free port and makes it the default web proxy
    /// </summary>
    public class IbsngFixture : IDisposable
    {
        private readonly Process m_process;

        public IbsngFixture()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "python3",
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.ArgumentList.Add(Path.Combine(RepositoryRoot, "stubs", "ibsng", "ibsng.py"));
            startInfo.ArgumentList.Add("--port");
            startInfo.ArgumentList.Add("0");

            m_process = Process.Start(startInfo);

            // "listening on 127.0.0.1:PORT"
            string address = m_process.StandardOutput.ReadLine().Split(' ')[2];
            WebRequest.DefaultWebProxy = new WebProxy("http://" + address);
        }

        public static string RepositoryRoot
        {
            get
            {
                string directory = AppContext.BaseDirectory;

                // Walks up from the test output folder one parent at a time until a folder holds
                // MineTor.sln. If no ancestor holds it, GetDirectoryName returns null and
                // Path.Combine throws.
                while (!File.Exists(Path.Combine(directory, "MineTor.sln")))
                {
                    directory = Path.GetDirectoryName(directory);
                }

                return directory;
            }
        }

        public void Dispose()
        {
            // Kill comes before Dispose because Dispose alone would leave the script running and
            // its port open.
            m_process.Kill();
            m_process.Dispose();
        }
    }
}

/*
 * Drives the Windows rasdial command-line tool for one named dial-up or VPN entry: it connects
 * with credentials from a phonebook file, disconnects, and checks whether the entry is active.
 * Each call starts a hidden rasdial process and judges the outcome by searching its redirected
 * standard output for fixed English phrases. Connect also records a numeric error code, which
 * ConnectError exposes afterwards.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MineTor
{
    public class Rasdial
    {
        private string m_connectionName;
        /// <summary>
        /// Holds 0 after a successful Connect, the parsed rasdial error code after a reported
        /// failure, and -1 when no code could be read.
        /// </summary>
        private int m_connectError;

        public int ConnectError
        {
            get { return m_connectError; }
        }

        public Rasdial(string connectionName)
        {
            m_connectionName = connectionName;
            m_connectError = 0;
        }

        public bool Connect(string username, string password, string server, string pbkPath)
        {
            // The connection name and phonebook path are wrapped in quotes as they are, while
            // username, password and server go through QuoteArgument so that embedded quotes and
            // trailing backslashes survive Windows argument parsing.
            string argument = String.Format("\"{0}\" {1} {2} /phone:{3} /phonebook:\"{4}\"",
                m_connectionName, QuoteArgument(username), QuoteArgument(password), QuoteArgument(server), pbkPath);

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "rasdial.exe",
                Arguments = argument,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using (Process process = Process.Start(startInfo))
            {
                // ReadToEnd blocks until rasdial closes its output, so the call waits for the dial
                // attempt to finish.
                string result = process.StandardOutput.ReadToEnd();

                if (result.Contains(String.Format("You are already connected to {0}.", m_connectionName)))
                {
                    m_connectError = 0;
                    return true;
                }
                else if (result.Contains(String.Format("Successfully connected to {0}.", m_connectionName)))
                {
                    m_connectError = 0;
                    return true;
                }
                else
                {
                    try
                    {
                        // Takes the three characters after the last space in the output; for
                        // example, output ending in "error 691" yields 691. Fewer than three
                        // characters, or non-digits, throw and become -1 below.
                        string code = result.Substring(result.LastIndexOf(' ') + 1, 3);
                        m_connectError = int.Parse(code);
                    }
                    catch (Exception)
                    {
                        m_connectError = -1;
                        return false;
                    }

                    return false;
                }
            }
        }

        public bool Disconnect()
        {
            string argument = String.Format("\"{0}\" /disconnect", m_connectionName);

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "rasdial.exe",
                Arguments = argument,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using (Process process = Process.Start(startInfo))
            {
                string result = process.StandardOutput.ReadToEnd();

                // Any output without this phrase counts as a successful disconnection.
                if (result.Contains("No connections"))
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsConnected()
        {
            // Without arguments rasdial lists the active connections, so finding the entry's name
            // in that output counts as connected.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "rasdial.exe",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using (Process process = Process.Start(startInfo))
            {
                string result = process.StandardOutput.ReadToEnd();

                if (result.Contains(m_connectionName))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the value in double quotes, or an empty quoted argument for null.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
            {
                return "\"\"";
            }

            // First, each run of backslashes before a quote is doubled and the quote is escaped,
            // so a\"b becomes a\\\"b. Then trailing backslashes are doubled so they cannot escape
            // the closing quote, so pass\ becomes "pass\\".
            string escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }
    }
}

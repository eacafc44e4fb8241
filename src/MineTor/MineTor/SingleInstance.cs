/*
 * Keeps one running process per mutex name and can relaunch the executable.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Threading;
using System.Diagnostics;

namespace MineTor
{
    public class SingleInstance
    {
        /// <summary>
        /// Static, so the mutex is held for the life of the process and a second
        /// ForceSingleInstance call does nothing.
        /// </summary>
        private static Mutex m_mutex;

        public static void ForceSingleInstance(string Guid)
        {
            if (m_mutex != null) return;

            bool isNew;

            m_mutex = new Mutex(true, Guid, out isNew);

            // Another process already holds the name, so this one shuts down.
            if (!isNew)
            {
                m_mutex.Close();

                Application.Current.Shutdown();
            }
        }

        public static void Restart()
        {
            if( m_mutex != null)
            {
                // Closed before launching so that the new process can acquire the name.
                m_mutex.Close();
            }
            
            Process.Start(Application.ResourceAssembly.Location);

            Application.Current.Shutdown();
        }
    }
}

/*
 * A window that pings a chosen host once a second on a background thread and puts each result at
 * the top of a text box. Three radio options fill the choices: a numbered list of internal hosts,
 * a fixed list of external addresses, or a free-text box for a custom host. The start button
 * toggles the thread on and off, and closing the window aborts it.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace MineTor
{
    /// <summary>
    /// Interaction logic for Ping.xaml
    /// </summary>
    public partial class Ping
    {
        /// <summary>
        /// Null while no ping loop runs; btnStart_Click uses this to decide between starting and
        /// stopping.
        /// </summary>
        private Thread m_thread;

        public Ping()
        {
            InitializeComponent();
        }

        private void frmPing_Loaded(object sender, RoutedEventArgs e)
        {
            // Checking this option fires optInternal_Checked, which fills the list and selects its
            // first entry when the window first shows.
            optInternal.IsChecked = true;
        }

        private void frmPing_Closing(object sender, CancelEventArgs e)
        {
            if (m_thread != null)
            {
                m_thread.Abort();
            }
        }

        private void optInternal_Checked(object sender, RoutedEventArgs e)
        {
            txtServer.Visibility = System.Windows.Visibility.Collapsed;
            cboServers.Visibility = System.Windows.Visibility.Visible;
            // The items are rebuilt on every check, so switching options never mixes the two
            // lists.
            cboServers.Items.Clear();

            // Builds eleven entries, where Tag holds the host name that btnStart_Click pings and
            // Content holds the label; for example, i = 3 gives "Server 3".
            for (int i = 1; i <= 11; i++)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = String.Format("Server {0}", i);
                item.Tag = (String.Format("sv.p{0}.servers.example", i));
                cboServers.Items.Add(item);
            }

            cboServers.SelectedIndex = 0;
        }

        private void optExternal_Checked(object sender, RoutedEventArgs e)
        {
            txtServer.Visibility = System.Windows.Visibility.Collapsed;
            cboServers.Visibility = System.Windows.Visibility.Visible;
            cboServers.Items.Clear();

            ComboBoxItem item;
            item = new ComboBoxItem();
            item.Content = "8.8.8.8";
            item.Tag = "8.8.8.8";
            cboServers.Items.Add(item);

            item = new ComboBoxItem();
            item.Content = "4.2.2.4";
            item.Tag = "4.2.2.4";
            cboServers.Items.Add(item);

            item = new ComboBoxItem();
            item.Content = "146.66.152.1";
            item.Tag = "146.66.152.1";
            cboServers.Items.Add(item);

            item = new ComboBoxItem();
            item.Content = "146.66.155.1";
            item.Tag = "146.66.155.1";
            cboServers.Items.Add(item);

            cboServers.SelectedIndex = 0;
        }

        private void optCustom_Checked(object sender, RoutedEventArgs e)
        {
            // The hidden combo box keeps its last selection, which btnStart_Click still reads
            // before the text box overrides it.
            cboServers.Visibility = System.Windows.Visibility.Collapsed;
            txtServer.Visibility = System.Windows.Visibility.Visible;
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if (m_thread == null)
            {
                // Read before the custom check, so it relies on the list holding a selection,
                // which the Loaded handler provides.
                string server = (cboServers.SelectedItem as ComboBoxItem).Tag.ToString();

                if (optCustom.IsChecked == true)
                {
                    server = txtServer.Text.Trim();

                    // Blank input shows a message, returns focus to the box, and starts nothing.
                    if (String.IsNullOrWhiteSpace(server))
                    {
                        MetroMessage.Show(this, "لطفا سرور مورد نظر جهت پینگ را وارد نمایید.");
                        txtServer.Focus();
                        return;
                    }
                }

                m_thread = new Thread(PingThread);
                m_thread.Start(server);
                btnStart.Content = "توقف";
            }
            else
            {
                // Stopping aborts the thread and clears the field, so the next click starts a
                // fresh thread and the button shows its start label again.
                m_thread.Abort();
                m_thread = null;
                btnStart.Content = "شروع";
            }
        }

        /// <summary>
        /// Runs until aborted. Each pass sends one ping with a 1000 ms timeout, and the finally
        /// block then waits another second whether the ping succeeded, failed or threw, so passes
        /// are at least a second apart.
        /// </summary>
        private void PingThread(object ipAddress)
        {
            System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
            PingReply reply;

            while (true)
            {
                try
                {
                    reply = pingSender.Send(ipAddress as string, 1000);

                    if (reply.Status == IPStatus.Success)
                    {
                        // This runs off the UI thread, so text updates go through the Dispatcher;
                        // each new line goes on top, so the newest result, such as 23ms, appears
                        // first.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            txtResult.Text =
                                String.Format("{0}ms\n{1}", reply.RoundtripTime, txtResult.Text);
                        }));
                    }
                    else
                    {
                        // Replies that do not succeed show their status name instead, such as
                        // TimedOut.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            txtResult.Text =
                                String.Format("{0}\n{1}", reply.Status, txtResult.Text);
                        }));
                    }
                }
                catch
                {
                    // Exceptions from Send are ignored, and the loop tries again after the sleep.
                    continue;
                }
                finally
                {
                    Thread.Sleep(1000);
                }
            }
        }
    }
}

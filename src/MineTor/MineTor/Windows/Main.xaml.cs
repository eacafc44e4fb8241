/*
 * Runs the window shown once a VPN connection is up. On load it fills the account labels from the
 * Server object and Settings, sets up a tray icon, and starts two background workers: one polls
 * the VPN adapter's byte counters once a second, and one checks once for a newer release. Button
 * handlers fetch usage reports, change the password through Server, open the ping dialog, or
 * disconnect through Rasdial and restart. Every prompt goes through MetroMessage. Closing the
 * window disconnects, but only after the user confirms.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Newtonsoft.Json;

namespace MineTor
{
    public partial class Main
    {
        /// <summary>
        /// Shape of the JSON document read by AutoUpdater_DoWork; Json.NET matches these property
        /// names to the document's keys, ignoring case by default.
        /// </summary>
        public class ApplicationInfo
        {
            public float Version { get; set; }

            public string ReleaseDate { get; set; }

            public string DownloadLink { get; set; }
        }

        private readonly Server m_server;

        private readonly Rasdial m_rasdial;

        private readonly System.Windows.Forms.NotifyIcon m_notifyIcon;

        private readonly BackgroundWorker m_networkMonitorWorker;

        /// <summary>
        /// Only picks which server label is shown in frmMain_Loaded; it has no effect on the
        /// connection itself.
        /// </summary>
        private readonly bool m_isBackupServer;

        public Main(Server server, Rasdial rasdial, bool isBackupServer)
        {
            InitializeComponent();

            m_server = server;
            m_rasdial = rasdial;
            m_isBackupServer = isBackupServer;

            m_notifyIcon = new System.Windows.Forms.NotifyIcon();
            m_networkMonitorWorker = new BackgroundWorker();
        }

        /// <summary>
        /// Runs once when the window loads. It copies the connection details into the labels, then
        /// starts the monitor and updater workers, so those workers begin only after the labels
        /// exist.
        /// </summary>
        private void frmMain_Loaded(object sender, RoutedEventArgs e)
        {
            webNews.Visibility = Visibility.Hidden;
            webNews.Source = new Uri(Properties.Resources.NewsUrl);

            // This text is kept for every service type except SpeedBooster.
            string serviceType = "کاهش پینگ تایم";

            if (m_server.ConnectedServiceType == Server.ServiceType.SpeedBooster)
            {
                serviceType = "تبدیل اینترانت به اینترنت و افزایش سرعت";
            }

            // PPTP is the fallback label for any protocol value other than L2tp or Secure.
            string connectionProtocol = "PPTP";

            if (m_server.ConnectedConnectionProtocol == Server.ConnectionProtocol.L2tp)
            {
                connectionProtocol = "L2TP";
            }
            else if (m_server.ConnectedConnectionProtocol == Server.ConnectionProtocol.Secure)
            {
                connectionProtocol = "Secure";
            }

            // The stored server index is zero-based, while the label is one-based: a saved 0 is
            // shown as server 1.
            var connectedServer = Properties.Settings.Default.Server + 1;

            lblUsername.Content = m_server.Username;
            lblCredits.Content = m_server.Credits.ToString() + " مگابایت";
            lblExpirationDate.Content = m_server.ExpirationDate;
            lblServiceType.Content = serviceType;
            lblConnectionProtocol.Content = connectionProtocol;

            if (m_isBackupServer)
            {
                lblConnectionServer.Content = "سرور پشتیبان";
            }
            else
            {
                lblConnectionServer.Content = "سرور " + connectedServer.ToString();
            }

            // Both pickers start on today, so a report can be requested without choosing dates.
            dtpFromDate.SelectedDate = DateTime.Now;
            dtpToDate.SelectedDate = DateTime.Now;

            var resourceStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/MineTor;component/Resources/Icon.ico")).Stream;
            
            m_notifyIcon.Icon = new System.Drawing.Icon(resourceStream);
            
            resourceStream.Dispose();

            // A double click hides the tray icon again and brings back the window that
            // btnMinimizeToTray_Click hid.
            m_notifyIcon.DoubleClick +=
                delegate(object sender2, EventArgs e2)
                {
                    m_notifyIcon.Visible = false;
                    this.Show();
                    this.WindowState = WindowState.Normal;
                };

            // The monitor loop never returns, so this worker stays busy for the rest of the
            // process.
            m_networkMonitorWorker.DoWork += NetworkMonitorWorker;
            m_networkMonitorWorker.RunWorkerAsync();

            var autoUpdater = new BackgroundWorker();
            autoUpdater.DoWork += AutoUpdater_DoWork;
            autoUpdater.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a thread-pool thread. It waits five seconds after load, then downloads the
        /// release info once and offers the newer version if there is one.
        /// </summary>
        private void AutoUpdater_DoWork(object sender, DoWorkEventArgs e)
        {
            System.Threading.Thread.Sleep(5000);

            // Both settings are process-wide on ServicePointManager, so they also apply to any
            // later WebClient or HttpWebRequest in the application, including those made through
            // Server.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = ValidateRemoteCertificate;

            var webClient = new WebClient();
            
            // Any failure (no network, invalid JSON, or a JSON null that leaves appInfo null) is
            // swallowed by the empty catch, so no prompt appears.
            try
            {
                var json = webClient.DownloadString(Properties.Resources.ApplicationInfoUrl);

                ApplicationInfo appInfo = JsonConvert.DeserializeObject<ApplicationInfo>(json);

                // Plain float comparison against the version in the application settings: a remote
                // 2.3 against a local 2.2 prompts, while an equal or lower value does nothing.
                if (appInfo.Version > Properties.Settings.Default.Version)
                {
                    // The prompt must be built on the UI thread that owns this window, so the
                    // worker marshals it through the Dispatcher and blocks until the user answers.
                    Dispatcher.Invoke((Action)(() =>
                    {
                        var message = string.Format(Properties.Resources.NewVersion, appInfo.Version, appInfo.ReleaseDate);

                        if (MetroMessage.Show(this, message, string.Empty, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            Uri downloadUri;

                            // Only an absolute http or https link is opened in the default
                            // handler; any other link is silently ignored.
                            if (Uri.TryCreate(appInfo.DownloadLink, UriKind.Absolute, out downloadUri) &&
                                (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
                            {
                                System.Diagnostics.Process.Start(downloadUri.AbsoluteUri);
                            }
                        }
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts a server certificate only when the platform reported no policy errors, so the
        /// default chain and name checks still decide the result.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain,
            System.Net.Security.SslPolicyErrors error)
        {
            return error == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// The news browser is a hosted native control that draws above WPF content, so it is
        /// hidden while the confirmation and its overlay are on screen, then restored.
        /// </summary>
        private void frmMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            webNews.Visibility = Visibility.Hidden;

            var result = MetroMessage.Show(this, "لطفا توجه داشته باشید که با خروج از برنامه، اتصال شما قطع خواهد شد.\nآیا مایل به خروج از برنامه هستید؟", string.Empty, MessageBoxButton.YesNo);

            webNews.Visibility = Visibility.Visible;

            // Only an explicit No keeps the window open. Yes, or None when the dialog is closed
            // without a button, falls through to the disconnect.
            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }

            m_rasdial.Disconnect();
        }

        /// <summary>
        /// Hides the window and leaves only the tray icon, which the DoubleClick handler set up in
        /// frmMain_Loaded uses to bring it back.
        /// </summary>
        private void btnMinimizeToTray_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
            this.Hide();
            
            m_notifyIcon.Visible = true;

            // Tag acts as a first-time flag: the icon text and the help balloon are set and shown
            // only on the first minimize of this window's lifetime.
            if (m_notifyIcon.Tag == null)
            {
                m_notifyIcon.Tag = true;
                m_notifyIcon.Text = "MineTor";
                m_notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                m_notifyIcon.BalloonTipTitle = "ایران تورنومنت";
                m_notifyIcon.BalloonTipText = "جهت نمایش مجدد دابل کلیک نمایید";
                m_notifyIcon.ShowBalloonTip(5);
            }
        }

        private void btnAboutDeveloper_Click(object sender, RoutedEventArgs e)
        {
            webNews.Visibility = Visibility.Hidden;

            MetroMessage.Show(this, Properties.Resources.AboutDeveloper, "درباره سازنده");

            webNews.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Drops the RAS connection before restarting, so the new instance does not start while
        /// this connection is still up.
        /// </summary>
        private void btnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            m_rasdial.Disconnect();

            SingleInstance.Restart();
        }

        private void btnCheckPing_Click(object sender, RoutedEventArgs e)
        {
            // Owning the dialog to this window keeps it centred on and modal to the main window.
            Window ping = new Ping();
            ping.Owner = Window.GetWindow(this);
            ping.ShowDialog();
        }

        /// <summary>
        /// The browser starts hidden in frmMain_Loaded and becomes visible only once the news page
        /// has finished loading.
        /// </summary>
        private void webNews_LoadCompleted(object sender, NavigationEventArgs e)
        {
            webNews.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Checks the date range, maps the limit combo to a row count, and asks the server for the
        /// report; any exception is reported as a connection failure.
        /// </summary>
        private void btnShowReport_Click(object sender, RoutedEventArgs e)
        {
            var fromDate = dtpFromDate.SelectedDate;
            var toDate = dtpToDate.SelectedDate;
            var reportLimitOption = cboReportLimit.SelectedIndex;

            if (!fromDate.HasValue)
            {
                MetroMessage.Show(this, "لطفا تاریخ شروع جهت نمایش گزارش را انتخاب کنید.");

                dtpFromDate.Focus();
                return;
            }

            if (!toDate.HasValue)
            {
                MetroMessage.Show(this, "لطفا تاریخ پایان جهت نمایش گزارش را انتخاب کنید.");

                dtpToDate.Focus();
                return;
            }

            // A start date after the end date is rejected; equal dates are allowed, which gives a
            // single-day report.
            if (DateTime.Compare(fromDate.Value, toDate.Value) > 0)
            {
                MetroMessage.Show(this, "تاریخ شروع باید از لحاظ زمانی از تاریخ پایان کمتر باشد.");
                return;
            }

            // Index 0, no selection (-1) or any unlisted index gives 10 rows; indexes 1 to 4 give
            // 20, 30, 50 and 100.
            var limit = 10;

            switch (reportLimitOption)
            {
                case 1:
                    limit = 20;
                    break;
                case 2:
                    limit = 30;
                    break;
                case 3:
                    limit = 50;
                    break;
                case 4:
                    limit = 100;
                    break;
            }

            try
            {
                var reports = m_server.GetReport(fromDate.Value, toDate.Value, limit);

                // The grid is only cleared after a non-empty result, so an empty result leaves the
                // previous rows on screen.
                if (reports.Count == 0)
                {
                    MetroMessage.Show(this, "هیچ گزارشی در بازه زمانی انتخاب شده یافت نشد.");
                    return;
                }

                dgdReports.Items.Clear();

                foreach (Server.ReportRow reportRow in reports)
                {
                    dgdReports.Items.Add(reportRow);
                }
            }
            catch
            {
                MetroMessage.Show(this, "امکان برقراری ارتباط با سرور وجود ندارد، لطفا دوباره امتحان کنید.");
            }
        }

        /// <summary>
        /// Validates the fields in a fixed order and returns at the first failure, clearing and
        /// focusing the field at fault. Only then does it call the server.
        /// </summary>
        private void btnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            var currentPassword = txtCurrentPassword.Password;
            var newPassword = txtNewPassword.Password;
            var newPasswordRetype = txtNewPasswordRetype.Password;

            if (string.IsNullOrWhiteSpace(currentPassword))
            {
                MetroMessage.Show(this, "لطفا گذرواژه فعلی را وارد نمایید.");

                txtCurrentPassword.Password = "";
                txtCurrentPassword.Focus();

                return;
            }

            if (string.IsNullOrWhiteSpace(newPassword))
            {
                MetroMessage.Show(this, "لطفا گذرواژه جدید را وارد نمایید.");

                txtNewPassword.Password = "";
                txtNewPassword.Focus();

                return;
            }

            if (string.IsNullOrWhiteSpace(newPasswordRetype))
            {
                MetroMessage.Show(this, "لطفا تکرار گذرواژه جدید را وارد نمایید.");

                txtNewPasswordRetype.Password = "";
                txtNewPasswordRetype.Focus();

                return;
            }

            // Length is checked on the raw text, so "abc" is rejected while "abcd" passes.
            if (newPassword.Length < 4)
            {
                MetroMessage.Show(this, "گذرواژه جدید باید حداقل 4 حرف باشد.");

                txtNewPassword.Password = "";
                txtNewPassword.Focus();

                return;
            }

            if (newPassword != newPasswordRetype)
            {
                MetroMessage.Show(this, "گذرواژه جدید و تکرار گذرواژه جدید یکسان نیستند.");

                txtNewPassword.Password = "";
                txtNewPasswordRetype.Password = "";
                txtNewPassword.Focus();

                return;
            }

            // The current password is compared with the copy held by Server, not checked by the
            // server.
            if (currentPassword != m_server.Password)
            {
                MetroMessage.Show(this, "گذرواژه فعلی را اشتباه وارد کرده اید.");

                txtCurrentPassword.Password = "";
                txtCurrentPassword.Focus();

                return;
            }

            try
            {
                var result = m_server.ChangePassword(newPassword);

                if (result)
                {
                    MetroMessage.Show(this, string.Format("گذرواژه نام کاربری {0} با موفقیت تغییر یافت.", m_server.Username));

                    // A non-empty stored password means the login saved it. Only in that case is
                    // the saved copy replaced, in the form returned by Login.ProtectPassword, so a
                    // later auto-login does not use the old one.
                    if (Properties.Settings.Default.Password.Length > 0)
                    {
                        Properties.Settings.Default.Password = Login.ProtectPassword(newPassword);
                        Properties.Settings.Default.Save();
                    }
                }
                else
                {
                    MetroMessage.Show(this, "امکان تغییر گذرواژه در این لحظه وجود ندارد.");
                }
            }
            catch
            {
                MetroMessage.Show(this, "امکان برقراری ارتباط با سرور وجود ندارد، لطفا دوباره امتحان کنید.");
            }
        }

        /// <summary>
        /// Finds the VPN adapter once, then loops forever, updating the total and per-second labels
        /// on the UI thread. If no adapter matches, connectedInterface stays null and every tick
        /// ends in the empty catch, so the labels never change.
        /// </summary>
        private void NetworkMonitorWorker(object sender, DoWorkEventArgs e)
        {
            System.Net.NetworkInformation.NetworkInterface connectedInterface = null;

            // Find the virtual network interface used for VPN connection
            var allNetworkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

            foreach (var networkInterface in allNetworkInterfaces)
            {
                // Matches the adapter by its Name against the Guid application setting.
                if (networkInterface.Name == Properties.Settings.Default.Guid)
                {
                    connectedInterface = networkInterface;
                    break;
                }
            }

            // bytesReceived and bytesSent hold the last total shown. Between ticks, receiveSpeed
            // and sendSpeed hold the previous counter reading and are briefly reused as the delta.
            long bytesReceived = 0, bytesSent = 0, receiveSpeed = 0, sendSpeed = 0;

            while (true)
            {
                Dispatcher.Invoke((Action) (() =>
                {
                    try
                    {
                        // Update download monitor
                        if (connectedInterface.GetIPv4Statistics().BytesReceived > bytesReceived)
                        {
                            bytesReceived = connectedInterface.GetIPv4Statistics().BytesReceived;
                            lblTotalDownload.Content = Math.Round(bytesReceived/1024.0/1024.0, 2) + " مگابایت";

                            // For example, a previous reading of 1,000,000 and a new total of
                            // 1,051,200 give 51,200 bytes, shown as 50 KB per second because ticks
                            // are about one second apart.
                            receiveSpeed = bytesReceived - receiveSpeed;

                            lblDownloadSpeed.Content = string.Format("{0} کیلوبایت / ثانیه", Math.Round(receiveSpeed/1024.0, 2));

                            receiveSpeed = bytesReceived;
                        }
                        else
                        {
                            // With no new bytes, the baseline is re-read from the counter and the
                            // speed is shown as zero.
                            receiveSpeed = connectedInterface.GetIPv4Statistics().BytesReceived;
                            lblDownloadSpeed.Content = "0.00 کیلوبایت / ثانیه";
                        }

                        // Update upload monitor
                        if (connectedInterface.GetIPv4Statistics().BytesSent > bytesSent)
                        {
                            bytesSent = connectedInterface.GetIPv4Statistics().BytesSent;
                            lblTotalUpload.Content = Math.Round(bytesSent/1024.0/1024.0, 2) + " مگابایت";

                            sendSpeed = bytesSent - sendSpeed;

                            lblUploadSpeed.Content = string.Format("{0} کیلوبایت / ثانیه", Math.Round(sendSpeed/1024.0, 2));

                            sendSpeed = bytesSent;
                        }
                        else
                        {
                            sendSpeed = connectedInterface.GetIPv4Statistics().BytesSent;
                            lblUploadSpeed.Content = "0.00 کیلوبایت / ثانیه";
                        }
                    }
                    catch
                    {
                    }
                }));

                // The one-second pause makes each delta roughly bytes per second. It runs off the
                // UI thread, so the window stays responsive.
                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}

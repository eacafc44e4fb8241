/*
 * Runs the sign-in window for a dial-up connection service. It restores saved choices, sends the
 * entered credentials through m_server, and on a successful reply saves the choices and dials with
 * m_rasdial on a worker thread. The constructor gives UploadValuesCompleted to Server as its
 * callback, so the reply is handled there rather than in btnConnect_Click. After login, Username,
 * Password and the connected service type and protocol are read back from m_server, which makes it
 * the state shared with ConnectThread. ConnectThread touches controls only inside
 * Dispatcher.Invoke, and on success passes m_server and m_rasdial to a new Main window before
 * closing this one.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Threading;
using System.Diagnostics;

namespace MineTor
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login
    {
        /// <summary>
        /// Created once in the constructor and kept for the window's life. After a login it holds
        /// the username and password that ConnectThread dials with and that Main receives.
        /// </summary>
        private Server m_server;
        /// <summary>
        /// Built from the saved Guid setting. Loaded uses it to end an existing connection,
        /// ConnectThread dials with it, and it is passed on to Main.
        /// </summary>
        private Rasdial m_rasdial;
        
        
        public Login()
        {
            // The callback is passed in here, so each login reply arrives in
            // UploadValuesCompleted.
            m_server = new Server(UploadValuesCompleted);
            m_rasdial = new Rasdial(Properties.Settings.Default.Guid);
            
            // Certificates are installed before InitializeComponent. A missing certificate file,
            // or lacking the rights that writing the machine-wide Root store normally needs,
            // throws from the constructor before the window is built.
            InstallCertificates();
            InitializeComponent();
        }

        /// <summary>
        /// Installs certificates
        /// </summary>
        private void InstallCertificates()
        {
            // Reads Server-1.crt through Server-5.crt from the Certificates folder and adds each
            // one to the local machine's Root store. GetFullPath resolves the relative path
            // against the current working directory.
            for (int i = 1; i <= 5; i++)
            {
                string path = Path.GetFullPath(string.Format("Certificates\\Server-{0}.crt", i));
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(X509Certificate.CreateFromCertFile(path)));
                store.Close();
            }
        }
        
        /// <summary>
        /// Initializes the window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void frmLogin_Loaded(object sender, RoutedEventArgs e)
        {
            ///
            /// Restore saved settings
            ///
            cboServiceType.SelectedIndex = Properties.Settings.Default.ServiceType;

            // The saved protocol is an int cast from Server.ConnectionProtocol. A value that
            // matches none of the three cases leaves the radios as the markup set them.
            int connectionProtocol = Properties.Settings.Default.ConnectionProtocol;

            switch (connectionProtocol)
            {
                case (int)Server.ConnectionProtocol.Pptp:

                    optPptp.IsChecked = true;
                    break;

                case (int)Server.ConnectionProtocol.L2tp:

                    optL2tp.IsChecked = true;
                    break;

                case (int)Server.ConnectionProtocol.Secure:

                    optSecure.IsChecked = true;
                    break;
            }

            string username = Properties.Settings.Default.Username;
            // A saved value that is not valid protected data comes back unchanged, so a plain-text
            // setting still fills the password box.
            string password = UnprotectPassword(Properties.Settings.Default.Password);

            // Both fields must be non-empty for the saved login to be shown. With either one
            // empty, nothing is filled in and the focus goes to the username box.
            if (username.Length == 0 || password.Length == 0)
            {
                txtUsername.Focus();
            }
            else
            {
                txtUsername.Text = username;
                txtPassword.Password = password;

                chkRememberMe.IsChecked = true;

                btnConnect.Focus();
            }

            ///
            /// Disconnect the current connection if exists
            ///
            if (m_rasdial.IsConnected())
            {
                // Runs after the saved settings are restored. An active connection is ended as
                // soon as the window loads, before the user presses Connect.
                m_rasdial.Disconnect();
            }
        }

        /// <summary>
        /// Shows support information
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSupport_Click(object sender, RoutedEventArgs e)
        {
            MetroMessage.Show(this, Properties.Resources.Support, "پشتیبانی");
        }

        private void cboServiceType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RadioButton radio;

            // Only index 0 shows the Secure option. Any other index hides it and moves a Secure
            // choice to Pptp, so a hidden radio cannot stay selected.
            if (cboServiceType.SelectedIndex == 0)
            {
                optSecure.Visibility = Visibility.Visible;
            }
            else
            {
                optSecure.Visibility = Visibility.Collapsed;

                // Free service type is not supported on 'Secure' connections
                if (optSecure.IsChecked == true)
                {
                    optPptp.IsChecked = true;
                }
            }

            // Which radio button is checked?
            radio = optPptp;

            if (optL2tp.IsChecked == true)
            {
                radio = optL2tp;
            }
            else if (optSecure.IsChecked == true)
            {
                radio = optSecure;
            }

            // Calls the list builder directly, with the checked radio as sender and a null event
            // argument. When the checked radio stays the same, no Checked event would rebuild the
            // list for the new service type. Example: switching to index 1 with L2tp checked
            // rebuilds the list with the five sv.d hosts.
            optConnectionProtocol_Checked(radio, null);
        }

        /// <summary>
        /// Update the server list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void optConnectionProtocol_Checked(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt from scratch on every call. Sender picks the host set and is
            // compared by reference, so it must be one of the three radio buttons.
            cboServers.Items.Clear();

            // For index 0, Pptp and L2tp share 11 hosts and Secure gets 5. Index 1 gets 5 hosts
            // whatever the protocol, and any other index leaves the list empty.
            if (cboServiceType.SelectedIndex == 0)
            {
                if (sender == optPptp || sender == optL2tp)
                {
                    for (int i = 0; i < 11; i++)
                    {
                        ComboBoxItem item = new ComboBoxItem();
                        item.Content = string.Format("Server {0}", (i + 1));
                        // Tag holds the host name that is dialled later, while Content is only the
                        // label. Example: i = 0 gives the label Server 1 with host
                        // sv.p1.provider.example.
                        item.Tag = string.Format("sv.p{0}.provider.example", (i + 1));

                        cboServers.Items.Add(item);
                    }
                }
                else if (sender == optSecure)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        ComboBoxItem item = new ComboBoxItem();
                        item.Content = string.Format("Server {0}", (i + 1));
                        item.Tag = string.Format("sv{0}.secure.provider.example", (i + 1));

                        cboServers.Items.Add(item);
                    }
                }
            }
            else if (cboServiceType.SelectedIndex == 1)
            {
                for (int i = 0; i < 5; i++)
                {
                    ComboBoxItem item = new ComboBoxItem();
                    item.Content = string.Format("Server {0}", (i + 1));
                    item.Tag = string.Format("sv.d{0}.provider.example", (i + 1));

                    cboServers.Items.Add(item);
                }
            }
            
            // Restore saved settings
            cboServers.SelectedIndex = Math.Min(Properties.Settings.Default.Server, cboServers.Items.Count - 1);
        }
        
        /// <summary>
        /// Validates input values and authenticates user
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // The username is trimmed and lowercased before validation and login, while the
            // password is used exactly as typed. A password of only spaces is still rejected
            // below.
            string username = txtUsername.Text.Trim().ToLower();
            string password = txtPassword.Password;

            if (string.IsNullOrEmpty(username))
            {
                MetroMessage.Show(this, "لطفا نام کاربری را وارد نمایید.");
                txtUsername.Text = "";
                txtUsername.Focus();

                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                MetroMessage.Show(this, "لطفا گذرواژه را وارد نمایید.");
                txtPassword.Password = "";
                txtPassword.Focus();

                return;
            }

            // Controls stay disabled until UploadValuesCompleted or ConnectThread calls
            // IsBusy(false). The success path that opens Main never enables them again.
            IsBusy(true);

            // The combo index is cast straight to Server.ServiceType, so the item order in the
            // markup must match the enum order.
            Server.ServiceType serviceType = (Server.ServiceType)cboServiceType.SelectedIndex;
            // Pptp is the default when neither L2tp nor Secure is checked. UploadValuesCompleted
            // repeats the same rule when it saves the protocol.
            Server.ConnectionProtocol protocol = Server.ConnectionProtocol.Pptp;

            if (optL2tp.IsChecked == true)
            {
                protocol = Server.ConnectionProtocol.L2tp;
            }
            else if (optSecure.IsChecked == true)
            {
                protocol = Server.ConnectionProtocol.Secure;
            }

            // The outcome is handled in UploadValuesCompleted, the callback given to Server in the
            // constructor, not here.
            m_server.Login(serviceType, protocol, username, password);
        }

        /// <summary>
        /// Parses response from login
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UploadValuesCompleted(object sender, UploadValuesCompletedEventArgs e)
        {
            // A transport failure is reported before e.Result is read, because Result throws when
            // the operation failed.
            if (e.Error != null)
            {
                IsBusy(false);
                MetroMessage.Show(this, "امکان برقراری ارتباط با سرور وجود ندارد، لطفا دوباره امتحان کنید.");
                return;
            }

            // The reply bytes are decoded as UTF-8 and interpreted by Server. Each of the four
            // failure results below enables the form again and stops there.
            Server.LoginResult result = m_server.ParseLoginResponse(Encoding.UTF8.GetString(e.Result));

            switch (result)
            {
                case Server.LoginResult.InvalidUsername:

                    IsBusy(false);
                    MetroMessage.Show(this, string.Format("نام کاربری {0} نامعتبر است.", m_server.Username));
                    txtUsername.Text = "";
                    txtPassword.Password = "";
                    txtUsername.Focus();
                    return;

                case Server.LoginResult.InvalidPassword:

                    IsBusy(false);
                    MetroMessage.Show(this, string.Format("گذرواژه ای که برای نام کاربری {0} وارد کرده اید، درست نیست.", m_server.Username));
                    txtPassword.Password = "";
                    txtPassword.Focus();
                    return;

                case Server.LoginResult.LockedAccount:

                    IsBusy(false);
                    MetroMessage.Show(this, "حساب کاربری شما مسدود شده است، لطفا با پشتیبانی تماس بگیرید.");
                    return;

                case Server.LoginResult.ExpiredAccount:

                    IsBusy(false);
                    MetroMessage.Show(this, "مهلت استفاده از این حساب کاربری اتمام یافته است.");
                    return;

                // Any result other than the four failures above is treated as success.
                default:

                    // Password is stored encrypted for the current Windows user
                    if (chkRememberMe.IsChecked == true)
                    {
                        // Stores the name and password held by m_server rather than the text
                        // boxes. The password is saved only in its protected form.
                        Properties.Settings.Default.Username = m_server.Username;
                        Properties.Settings.Default.Password = ProtectPassword(m_server.Password);
                    }
                    else
                    {
                        // Clears the saved login, so the next Loaded leaves both fields empty.
                        Properties.Settings.Default.Username = "";
                        Properties.Settings.Default.Password = "";
                    }

                    Properties.Settings.Default.ServiceType = cboServiceType.SelectedIndex;

                    Server.ConnectionProtocol protocol = Server.ConnectionProtocol.Pptp;

                    if (optL2tp.IsChecked == true)
                    {
                        protocol = Server.ConnectionProtocol.L2tp;
                    }
                    else if (optSecure.IsChecked == true)
                    {
                        protocol = Server.ConnectionProtocol.Secure;
                    }

                    Properties.Settings.Default.ConnectionProtocol = (int)protocol;

                    // Saves the raw selected index. On the next load optConnectionProtocol_Checked
                    // clamps it to the rebuilt list.
                    Properties.Settings.Default.Server = cboServers.SelectedIndex;

                    // Settings are saved before dialling, so the choices persist even if the
                    // connection then fails.
                    Properties.Settings.Default.Save();

                    /// Connect to server. Create a new thread since connecting to server is time-consuming
                    Thread thread = new Thread(ConnectThread);
                    // Dialling runs off the UI thread. The new thread is a foreground thread, so
                    // the process stays alive until it finishes.
                    thread.Start();
                    break;
            }
        }

        /// <summary>
        /// Connects to server thread
        /// </summary>
        private void ConnectThread()
        {
            // Anything other than SpeedBooster falls back to PingReducer. The service word and the
            // protocol name form the phonebook file name; for example SpeedBooster with L2tp gives
            // Connections\SpeedBoosterL2tp.pbk.
            string serviceType = "PingReducer";

            if (m_server.ConnectedServiceType == Server.ServiceType.SpeedBooster)
            {
                serviceType = "SpeedBooster";
            }

            // Connection protocol
            string protocol = "Pptp";

            if (m_server.ConnectedConnectionProtocol == Server.ConnectionProtocol.L2tp)
            {
                protocol = "L2tp";
            }
            else if (m_server.ConnectedConnectionProtocol == Server.ConnectionProtocol.Secure)
            {
                protocol = "Secure";
            }

            // Resolved against the current working directory, like the certificate paths.
            string phoneBookFile = Path.GetFullPath(string.Format("Connections\\{0}{1}.pbk", serviceType, protocol));
            string server = "";

            // Invoke blocks this worker until the UI thread has run the delegate, so server is set
            // before Connect uses it. The checkbox and combo box are read on the UI thread that
            // owns them.
            this.Dispatcher.Invoke((Action)delegate()
            {
                # region Select the server address

                if (chkBackupServer.IsChecked == true)
                {
                    Random random = new Random();
                    // Random.Next(1, 5) excludes the upper bound, so index runs from 1 to 4 and
                    // each of the four cases can be chosen.
                    int index = random.Next(1, 5);

                    switch (index)
                    {
                        case 1: server = "svp.b1.provider.example"; break;
                        case 2: server = "svp.b2.provider.example"; break;
                        case 3: server = "svp.b3.provider.example"; break;
                        case 4: server = "svp.b4.provider.example"; break;
                    }
                }
                else // Normal server
                {
                    // Uses the host name stored in Tag when the list was built, not the displayed
                    // label.
                    server = (cboServers.SelectedItem as ComboBoxItem).Tag.ToString();
                }
                # endregion
            });

            // Connect runs on the worker thread with the credentials kept in m_server. Its boolean
            // result decides between opening Main and reporting m_rasdial.ConnectError.
            if (m_rasdial.Connect(m_server.Username, m_server.Password, server, phoneBookFile))
            {
                this.Dispatcher.Invoke((Action)delegate()
                {
                    // Main gets the same m_server and m_rasdial plus the backup choice, read here
                    // on the UI thread. This window closes before Main is shown.
                    Main frmMain = new Main(m_server, m_rasdial, chkBackupServer.IsChecked == true);
                    this.Close();
                    frmMain.Show();
                });
            }
            else
            {
                this.Dispatcher.Invoke((Action)delegate()
                {
                    IsBusy(false);
                    // The numeric ConnectError is appended to the message so the failure can be
                    // identified.
                    MetroMessage.Show(this, "امکان اتصال به سرور وجود ندارد.\nکد خطا: " + m_rasdial.ConnectError.ToString());
                });
            }
        }

        /// <summary>
        /// Resizes the login window when advanced options is expanded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            // The expanded and collapsed heights differ by 100. Changing the advanced options
            // layout in the markup means updating both numbers.
            this.Height = 659;
        }

        /// <summary>
        /// Resizes the login window when advanced options is collapsed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Expander_Collapsed(object sender, RoutedEventArgs e)
        {
            this.Height = 559;
        }

        /// <summary>
        /// Initializes the 'use backup server' options
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkBackupServer_Checked(object sender, RoutedEventArgs e)
        {
            // Backup mode forces service index 0 and Pptp and locks the controls, because
            // ConnectThread then dials one of the fixed backup hosts instead of the combo
            // selection.
            cboServiceType.SelectedIndex = 0;
            cboServiceType.IsEnabled = false;

            optPptp.IsChecked = true;
            // cboServiceType_SelectionChanged makes Secure visible for index 0, so if that handler
            // runs, this hiding has to come after the index is set.
            optSecure.Visibility = Visibility.Collapsed;
            optSecure.IsEnabled = false;

            cboServers.SelectedIndex = 0;
            cboServers.IsEnabled = false;
        }

        /// <summary>
        /// Shows ping checker window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lblPingCheck_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Window frmPing = new Ping();
            frmPing.Owner = Window.GetWindow(this);
            // Shown modally with this window as owner, so the login window waits until it is
            // closed.
            frmPing.ShowDialog();
        }

        /// <summary>
        /// Restores the 'use backup server' options
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkBackupServer_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unlocks the controls but keeps the forced choices: the service type and protocol
            // stay as backup mode left them.
            cboServiceType.IsEnabled = true;
            optSecure.IsEnabled = true;
            optSecure.Visibility = Visibility.Visible;
            cboServers.IsEnabled = true;
        }

        /// <summary>
        /// Opens account charge webpage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lblChargeAccount_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The URL comes from resources and is opened through the shell.
            Process.Start(Properties.Resources.AccountChargeUrl);
        }

        /// <summary>
        /// Opens account purchase webpage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lblPurchaseAccount_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(Properties.Resources.AccountPurchaseUrl);
        }

        /// <summary>
        /// Runs the fix of 789 error in L2TP connections
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lblL2tpFix_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Starting the .reg file hands it to the handler the shell has registered for that
            // type. Any failure, such as a missing file, is ignored.
            try
            {
                Process.Start(Path.GetFullPath("Connections\\L2tpFix.reg"));
            }
            catch
            { }
        }

        /// <summary>
        /// Encrypts the password for the current Windows user
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        internal static string ProtectPassword(string password)
        {
            // Null or empty becomes an empty string, which UnprotectPassword later returns
            // unchanged.
            if (string.IsNullOrEmpty(password))
            {
                return "";
            }

            // Uses DPAPI with CurrentUser scope, so only the same Windows user can decrypt the
            // value. Base64 lets the bytes fit a string setting.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Decrypts a saved password; values saved by earlier versions are returned as they are
        /// </summary>
        /// <param name="stored"></param>
        /// <returns></returns>
        private static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored))
            {
                // Returns an empty string for null, so Loaded can read Length on the result.
                return stored ?? "";
            }

            try
            {
                // Text that is not Base64 throws FormatException. Base64 that is not protected
                // data for this user, such as the plain word abcd, throws CryptographicException.
                // In both cases the stored text is returned as it is.
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        /// <summary>
        /// Disables or enables controls while logging in
        /// </summary>
        /// <param name="flag"></param>
        private void IsBusy(bool flag)
        {
            // The parameter is inverted once, so true (busy) disables the controls below and false
            // enables them.
            flag = !flag;
            btnSupport.IsEnabled = flag;
            txtUsername.IsEnabled = flag;
            txtPassword.IsEnabled = flag;
            chkRememberMe.IsEnabled = flag;
            btnConnect.IsEnabled = flag;

            lblPingCheck.IsEnabled = flag;

            chkBackupServer.IsEnabled = flag;

            // While backup mode is checked, its locked controls are left alone, so IsBusy(false)
            // does not unlock them.
            if (chkBackupServer.IsChecked == false)
            {
                cboServiceType.IsEnabled = flag;
                optPptp.IsEnabled = flag;
                optL2tp.IsEnabled = flag;
                optSecure.IsEnabled = flag;
                cboServers.IsEnabled = flag;
            }

            lblPurchaseAccount.IsEnabled = flag;
            lblChargeAccount.IsEnabled = flag;

            lblL2tpFix.IsEnabled = flag;
        }
    }
}

/*
 * A client for a web user panel that logs a user in, reads account state and connection history,
 * and changes the password, against one of two base URLs chosen by service type. Every request
 * shares one CookieAwareWebClient, so cookies from the login response go out with later requests.
 * Login posts asynchronously and its response reaches only the handler given to the constructor;
 * ParseLoginResponse then reads the returned HTML by plain text search. GetReport and
 * ChangePassword are synchronous and use the service type and password stored by the last Login.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;

namespace MineTor
{
    public class Server
    {
        /// <summary>
        /// One connection-log entry, built from a comma-split line of the report, with every field
        /// kept as a display string.
        /// </summary>
        public class ReportRow
        {
            public string LoginTime { get; private set; }
            public string LogoutTime { get; private set; }
            public string Duration { get; private set; }
            public string BytesIn { get; private set; }
            public string BytesOut { get; private set; }

            public ReportRow(string[] data)
            {
                string[] temp;

                // Columns 4 and 5 hold two space-separated parts that are swapped, so "A B"
                // becomes "B A"; a value without a space throws IndexOutOfRangeException.
                temp = data[4].Trim().Split(' ');
                LoginTime = temp[1] + " " + temp[0];

                temp = data[5].Trim().Split(' ');
                LogoutTime = temp[1] + " " + temp[0];

                // Column 3 is a count of seconds, shown as hours:minutes:seconds using total hours
                // so that whole days fold into the hours; for example, 90061 becomes 25:01:01.
                TimeSpan duration = TimeSpan.FromSeconds(double.Parse(data[3].Trim()));
                Duration = String.Format("{0:D2}:{1:D2}:{2:D2}", (int)duration.TotalHours, duration.Minutes, duration.Seconds);

                // Columns 1 and 2 are byte counts shown in MiB with two decimals; for example,
                // 1572864 becomes 1.50.
                BytesIn = (float.Parse(data[1]) / 1024f / 1024f).ToString("0.00");

                BytesOut = (float.Parse(data[2]) / 1024f / 1024f).ToString("0.00");
            }
        }

        /// <summary>
        /// Picks which base URL every request uses.
        /// </summary>
        public enum ServiceType
        {
            PingReducer,
            SpeedBooster
        }

        /// <summary>
        /// Login stores this value and the class exposes it, but no request here depends on it.
        /// </summary>
        public enum ConnectionProtocol
        {
            Pptp,
            L2tp,
            Secure
        }

        public enum LoginResult
        {
            Success,
            InvalidUsername,
            InvalidPassword,
            LockedAccount,
            ExpiredAccount
        }

        /// <summary>
        /// One client is shared by every request so the session cookie persists; its QueryString
        /// also carries over between calls, which is why Login and ChangePassword clear it.
        /// </summary>
        private CookieAwareWebClient m_webClient;
        private ServiceType m_connectedServiceType;
        private ConnectionProtocol m_connectedConnectionProtocol;
        private string m_username;
        private string m_password;
        private int m_credits;
        private string m_expirationDate;

        public ServiceType ConnectedServiceType
        {
            get { return m_connectedServiceType; }
        }

        public ConnectionProtocol ConnectedConnectionProtocol
        {
            get { return m_connectedConnectionProtocol; }
        }

        public string Username
        {
            get { return m_username; }
        }

        public string Password
        {
            get { return m_password; }
        }

        public int Credits
        {
            get { return m_credits; }
        }

        public string ExpirationDate
        {
            get { return m_expirationDate; }
        }

        private string m_pingReducerUrl = "http://pnl.panel.example/IBSng/user/";
        private string m_speedBoosterUrl = "http://pnl2.panel.example/IBSng/user/";

        public Server(UploadValuesCompletedEventHandler eventHandler)
        {
            m_webClient = new CookieAwareWebClient();
            // Login starts an asynchronous upload, so its result arrives only through this
            // handler.
            m_webClient.UploadValuesCompleted += eventHandler;
        }

        public void Login(ServiceType serviceType, ConnectionProtocol connectionProtocol, string username, string password)
        {
            Uri address;

            if (serviceType == ServiceType.PingReducer)
            {
                address = new Uri(m_pingReducerUrl);
            }
            else
            {
                address = new Uri(m_speedBoosterUrl);
            }

            NameValueCollection parameters = new NameValueCollection();
            parameters.Add("normal_username", username);
            parameters.Add("normal_password", password);
            parameters.Add("lang", "en");

            // Clears parameters left behind by GetReport, which WebClient would otherwise append
            // to this URL.
            m_webClient.QueryString.Clear();

            // The state is stored before the request completes, so it reflects this attempt even
            // if the login then fails.
            m_connectedServiceType = serviceType;
            m_connectedConnectionProtocol = connectionProtocol;
            m_username = username;
            m_password = password;

            m_webClient.UploadValuesAsync(address, parameters);
        }

        /// <summary>
        /// Checks the error phrases first and then fields of the account page, returning at the
        /// first match; m_expirationDate and m_credits are set only when no earlier check returns.
        /// </summary>
        public LoginResult ParseLoginResponse(string response)
        {
            if (response.Contains("does not exists"))
            {
                return LoginResult.InvalidUsername;
            }

            if (response.Contains("Wrong password"))
            {
                return LoginResult.InvalidPassword;
            }

            // Removing newlines, tabs and spaces makes the search independent of HTML formatting,
            // which is why the tags below are written without spaces, as in tdclass.
            response = response.Replace("\n", "").Replace("\t", "").Replace(" ", "");

            // StringBetween throws ArgumentOutOfRangeException when the end tag does not follow
            // the start, so a page lacking these fields raises an exception out of this method.
            string isLocked = StringBetween(response, "Locked:</td><tdclass=\"Form_Content_Row_Right_2col_light\">", "</td>");
            if (isLocked == "Yes")
            {
                return LoginResult.LockedAccount;
            }

            string expirationDate = StringBetween(response, "ExpirationDate:</td><tdclass=\"Form_Content_Row_Right_2col_dark\">", "</td>");
            // A colon marks a date with a time. Because spaces were stripped, the first 10
            // characters are taken as the date, parsed in the current culture, and the account
            // counts as expired from midnight of that day onward. Any other value becomes "-".
            if (expirationDate.Contains(":"))
            {
                expirationDate = expirationDate.Substring(0, 10);

                if (DateTime.Compare(DateTime.Now, Convert.ToDateTime(expirationDate)) >= 0)
                {
                    return LoginResult.ExpiredAccount;
                }
            }
            else
            {
                expirationDate = "-";
            }

            m_expirationDate = expirationDate;

            // The credit text before UNITS is parsed invariantly and divided by 10, then
            // Convert.ToInt32 rounds halves to even, so 125 gives 12 and 135 gives 14.
            string rawCredits = StringBetween(response, "CurrentCredit:</td><tdclass=\"Form_Content_Row_Right_2col_dark\">", "UNITS</td>");
            double credits = Convert.ToDouble(rawCredits, CultureInfo.InvariantCulture);
            m_credits = Convert.ToInt32(credits / 10.0);

            return LoginResult.Success;
        }

        /// <summary>
        /// Fetches up to limit successful connection records with login times in the given date
        /// range, using page 1 of the results, and turns each returned comma-separated line into a
        /// ReportRow. Network and parse errors propagate to the caller.
        /// </summary>
        public List<ReportRow> GetReport(DateTime fromDate, DateTime toDate, int limit)
        {
            Uri address;

            if (m_connectedServiceType == ServiceType.PingReducer)
            {
                address = new Uri(m_pingReducerUrl + "connection_log.php");
            }
            else
            {
                address = new Uri(m_speedBoosterUrl + "connection_log.php");
            }

            // The range covers whole days. Fields are not zero-padded, so month 3, day 5 is
            // written as -3-5.
            string loginTimeFrom = String.Format("{0}-{1}-{2} 00:00:00", fromDate.Year, fromDate.Month, fromDate.Day);
            string loginTimeTo = String.Format("{0}-{1}-{2} 23:59:59", toDate.Year, toDate.Month, toDate.Day);

            NameValueCollection parameters = new NameValueCollection();
            parameters.Add("Bytes_IN", "show__details_bytes_in|byte");
            parameters.Add("Bytes_OUT", "show__details_bytes_out|byte");
            parameters.Add("desc", "on");
            parameters.Add("Duration", "show__duration_seconds|duration");
            parameters.Add("Login_Time", "show__login_time_formatted");
            parameters.Add("login_time_from", loginTimeFrom);
            parameters.Add("login_time_from_unit", "gregorian");
            parameters.Add("login_time_to", loginTimeTo);
            parameters.Add("login_time_to_unit", "gregorian");
            parameters.Add("Logout_Time", "show__logout_time_formatted");
            parameters.Add("order_by", "login_time");
            parameters.Add("page", "1");
            parameters.Add("rpp", limit.ToString());
            parameters.Add("service", "internet");
            parameters.Add("show_reports", "1");
            parameters.Add("successful", "Yes");
            parameters.Add("view_options", "1");
            // Assigned to QueryString, so DownloadString sends these as URL parameters; they stay
            // on the client until Login or ChangePassword clears them.
            m_webClient.QueryString = parameters;

            try
            {
                string[] response = m_webClient.DownloadString(address).Split('\n');
                List<ReportRow> rows = new List<ReportRow>();

                // Skips the first line and the last split element; for example, "a\nb\nc\n" splits
                // into four elements and only b and c are read. Each line read must have at least
                // six fields.
                for (int i = 1; i < response.Length - 1; i++)
                {
                    rows.Add(new ReportRow(response[i].Split(',')));
                }

                return rows;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Posts the stored password as the old one and the new password twice. Success is judged
        /// by a fixed phrase in the UTF-8 response, and only then is the stored password replaced,
        /// so a failed change keeps the old one for later calls.
        /// </summary>
        public bool ChangePassword(string newPassword)
        {
            Uri address;

            if (m_connectedServiceType == ServiceType.PingReducer)
            {
                address = new Uri(m_pingReducerUrl + "change_pass.php");
            }
            else
            {
                address = new Uri(m_speedBoosterUrl + "change_pass.php");
            }

            NameValueCollection parameters = new NameValueCollection();
            parameters.Add("old_normal_password", m_password);
            parameters.Add("new_normal_password1", newPassword);
            parameters.Add("new_normal_password2", newPassword);

            // Removes leftover GetReport parameters from the URL.
            m_webClient.QueryString.Clear();

            try
            {
                if (Encoding.UTF8.GetString(m_webClient.UploadValues(address, parameters)).Contains("Changed Successfully"))
                {
                    m_password = newPassword;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the text between the first startTag and the next endTag after it; for example,
        /// "a[x]b" with "[" and "]" gives "x".
        /// </summary>
        private string StringBetween(string input, string startTag, string endTag)
        {
            int startPosition = input.IndexOf(startTag) + startTag.Length;
            string temp = input.Remove(0, startPosition);
            int endPosition = temp.IndexOf(endTag);
            return temp.Substring(0, endPosition);
        }
    }
}

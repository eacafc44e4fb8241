/*
 * Exercises Server against the panel process started by IbsngFixture. The tests cover login
 * outcomes, account details, the usage report and password changes. LogIn turns the callback-based
 * Login into an awaitable result, and LogInAs also requires Success. Account state lives in that
 * process, so a changed password persists for later tests in the class.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MineTor.Tests
{
    /// <summary>
    /// xUnit creates one IbsngFixture before the class's first test and disposes it after the last.
    /// </summary>
    public class ServerTests : IClassFixture<IbsngFixture>
    {
        /// <summary>
        /// Logs in as the login window does: Login, then ParseLoginResponse in the completion handler
        /// </summary>
        private static async Task<(Server Server, Server.LoginResult Result)> LogIn(Server.ServiceType serviceType, string username, string password)
        {
            TaskCompletionSource<Server.LoginResult> completion = new TaskCompletionSource<Server.LoginResult>();
            // The variable is declared first so the lambda can capture it. It is assigned before
            // Login starts the request, so the handler sees the constructed server.
            Server server = null;

            server = new Server((sender, e) =>
            {
                // A transport error faults the task, so the await below rethrows it instead of
                // parsing a body.
                if (e.Error != null)
                {
                    completion.SetException(e.Error);
                }
                else
                {
                    completion.SetResult(server.ParseLoginResponse(Encoding.UTF8.GetString(e.Result)));
                }
            });

            server.Login(serviceType, Server.ConnectionProtocol.Pptp, username, password);

            // WaitAsync throws TimeoutException after 30 seconds if the handler never runs, so a
            // silent panel fails the test instead of hanging it.
            return (server, await completion.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        }

        private static async Task<Server> LogInAs(Server.ServiceType serviceType, string username, string password)
        {
            var login = await LogIn(serviceType, username, password);
            Assert.Equal(Server.LoginResult.Success, login.Result);
            return login.Server;
        }

        [Fact]
        public async Task LogInReadsCreditsAndExpirationDate()
        {
            Server server = await LogInAs(Server.ServiceType.PingReducer, "ali", "ali-1234");

            Assert.Equal("ali", server.Username);
            Assert.Equal(500, server.Credits);
            Assert.Equal("2099-01-01", server.ExpirationDate);

            // An account without an expiration date
            Assert.Equal("-", (await LogInAs(Server.ServiceType.PingReducer, "sara", "sara-1234")).ExpirationDate);
        }

        [Theory]
        [InlineData("nobody", "nobody-1234", Server.LoginResult.InvalidUsername)]
        [InlineData("ali", "wrong", Server.LoginResult.InvalidPassword)]
        [InlineData("mina", "mina-1234", Server.LoginResult.LockedAccount)]
        [InlineData("omid", "omid-1234", Server.LoginResult.ExpiredAccount)]
        public async Task LogInTellsWhyAnAccountCannotConnect(string username, string password, Server.LoginResult expected)
        {
            // Each data row pairs an account with its refusal reason. LogIn returns that result
            // without requiring Success.
            Assert.Equal(expected, (await LogIn(Server.ServiceType.PingReducer, username, password)).Result);
        }

        [Fact]
        public async Task UsageReportHoldsTheRangeNewestFirstUpToTheLimit()
        {
            Server server = await LogInAs(Server.ServiceType.SpeedBooster, "ali", "ali-1234");

            var rows = server.GetReport(new DateTime(2026, 12, 1), new DateTime(2026, 12, 5), 3);

            Assert.Equal(3, rows.Count);
            Assert.Equal("23:00:00 2026-12-05", rows[0].LoginTime);
            // This session logs out on 2026-12-06, yet it is kept because its login at 23:00:00 on
            // 2026-12-05 falls inside the range.
            Assert.Equal("00:01:05 2026-12-06", rows[0].LogoutTime);
            // From 23:00:00 to 00:01:05 the next day is 1 h 1 min 5 s.
            Assert.Equal("01:01:05", rows[0].Duration);
            Assert.Equal("10.00", rows[0].BytesIn);
            Assert.Equal("5.00", rows[0].BytesOut);
            Assert.Equal("10:00:00 2026-12-03", rows[1].LoginTime);
            // Hours are not wrapped into days, so a session longer than a day reads 25:05:30.
            Assert.Equal("25:05:30", rows[1].Duration);
            Assert.Equal("20:15:00 2026-12-01", rows[2].LoginTime);

            // Under a larger limit, the whole range: the connections of 2026-11-30 and 2026-12-06 lie outside it
            var all = server.GetReport(new DateTime(2026, 12, 1), new DateTime(2026, 12, 5), 10);
            Assert.Equal(4, all.Count);
            // The oldest row is the earlier of the two 2026-12-01 logins.
            Assert.Equal("08:00:00 2026-12-01", all[3].LoginTime);
        }

        [Fact]
        public async Task ChangePasswordTakesTheNewPasswordAtTheNextLogIn()
        {
            Server server = await LogInAs(Server.ServiceType.PingReducer, "reza", "reza-1234");
            // This second session, opened with the old password, is used below to test how a stale
            // session is treated.
            Server otherSession = await LogInAs(Server.ServiceType.PingReducer, "reza", "reza-1234");

            Assert.True(server.ChangePassword("reza-5678"));
            Assert.Equal("reza-5678", server.Password);
            await LogInAs(Server.ServiceType.PingReducer, "reza", "reza-5678");
            // Fresh logins see the change, so it is stored by the panel and not only in this
            // Server.
            Assert.Equal(Server.LoginResult.InvalidPassword, (await LogIn(Server.ServiceType.PingReducer, "reza", "reza-1234")).Result);

            // A session that still holds the old password is refused and keeps it
            Assert.False(otherSession.ChangePassword("reza-0000"));
            Assert.Equal("reza-1234", otherSession.Password);
        }
    }
}

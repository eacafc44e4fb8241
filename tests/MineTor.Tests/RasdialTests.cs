/*
 * Checks Rasdial against the rasdial program found first on PATH, whose connection state lives in
 * the file named by RASDIAL_STATE. One test dials the entry in the phonebook shipped with the app,
 * and the other dials a phonebook that lacks that entry.
 */
using System;
using System.IO;
using Xunit;

namespace MineTor.Tests
{
    public class RasdialTests
    {
        // Settings.Guid: the name of the entry in the shipped phonebooks
        private const string EntryName = "f1073d34-a0cb-45ab-b0a7-898500d11ae1";

        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one. The
        /// variables are process-wide, so any process started later inherits them. File.Delete does
        /// not throw when the state file is absent.
        /// </summary>
        public RasdialTests()
        {
            // Runs the rasdial.exe stand-in in stubs/, each test from no connection
            string stubs = Path.Combine(IbsngFixture.RepositoryRoot, "stubs");
            string state = Path.Combine(AppContext.BaseDirectory, "rasdial-state");
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("RASDIAL_STATE", state);
            File.Delete(state);
        }

        [Fact]
        public void ConnectsAndDisconnectsTheShippedEntry()
        {
            string phoneBook = Path.Combine(IbsngFixture.RepositoryRoot, "src", "MineTor", "MineTor", "Connections", "PingReducerPptp.pbk");
            Rasdial rasdial = new Rasdial(EntryName);

            // Connect returns true both times, and ConnectError stays 0, so dialing an entry that
            // is already up counts as success. Disconnect returns false once nothing is connected.
            Assert.False(rasdial.IsConnected());
            Assert.True(rasdial.Connect("ali", "ali-1234", "sv.p1.provider.example", phoneBook));
            Assert.True(rasdial.IsConnected());
            Assert.True(rasdial.Connect("ali", "ali-1234", "sv.p1.provider.example", phoneBook));
            Assert.Equal(0, rasdial.ConnectError);
            Assert.True(rasdial.Disconnect());
            Assert.False(rasdial.Disconnect());
            Assert.False(rasdial.IsConnected());
        }

        [Fact]
        public void ConnectWithAPhoneBookLackingTheEntryGivesError623()
        {
            // The file holds only a different section, so the entry name is missing. Error 623 is
            // reported, and nothing is left connected.
            string phoneBook = Path.GetTempFileName();
            File.WriteAllText(phoneBook, "[Another connection]\r\nType=2\r\n");
            Rasdial rasdial = new Rasdial(EntryName);

            Assert.False(rasdial.Connect("ali", "ali-1234", "sv.p1.provider.example", phoneBook));
            Assert.Equal(623, rasdial.ConnectError);
            Assert.False(rasdial.IsConnected());

            File.Delete(phoneBook);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using FilePreparation;
using Xunit;

namespace Tests
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// 5000000000 is beyond Int32, so the V3 case needs the id read as a 64-bit value.
        /// </summary>
        private readonly string _data = TestWav.WriteTemp(System.Text.Encoding.UTF8.GetBytes(
            "[Character]\nid:bigint\tUserName:nvarchar\tPassword:nvarchar\n7\tadmin\tsecret\n8\tbob\tpw\n" +
            "[User]\nid:bigint\tUserName:nvarchar\tPassword:nvarchar\n5000000000\tcarol\tv3pass\n" +
            "[Configuration]\nname:nvarchar\ttextdata:nvarchar\nStudio\t1\nHost\tftp.radio.local/archive\nFTPPass\tftp-secret\n"), ".txt");
        private readonly SqlServerStandIn.Server _server;
        private readonly string _serverName;
        private readonly AutomationVersion _version;

        public DatabaseTests()
        {
            // Port 0 lets the system pick a free port, read back through Port. "host,port" is the
            // SqlClient form for a server on a given port.
            _server = new SqlServerStandIn.Server(_data, 0);
            _serverName = GlobalSettings.Instance.ServerName;
            _version = GlobalSettings.Instance.AutomationVersion;
            GlobalSettings.Instance.ServerName = "127.0.0.1," + _server.Port;
        }

        public void Dispose()
        {
            GlobalSettings.Instance.ServerName = _serverName;
            GlobalSettings.Instance.AutomationVersion = _version;
            _server.Dispose();
            File.Delete(_data);
        }

        [Theory]
        [InlineData(AutomationVersion.V2, "admin", "secret", 7L)]
        [InlineData(AutomationVersion.V3, "carol", "v3pass", 5000000000L)]
        public void GetUsersReturnsTheMatchingUser(AutomationVersion version, string name, string password, long id)
        {
            GlobalSettings.Instance.AutomationVersion = version;
            var user = GALROVELDatabaseConnection.GetUsers(name, password).Single();
            Assert.Equal(id, user.UserId);
            Assert.Equal(name, user.UserName);
            Assert.Equal(password, user.Password);
            // A wrong password must give an empty result rather than an error.
            Assert.Empty(GALROVELDatabaseConnection.GetUsers(name, "wrong"));
        }

        [Fact]
        public void GetFtpPathReadsTheConfiguration()
        {
            var ftp = GALROVELDatabaseConnection.GetFtpPath();
            Assert.Equal(new Uri("ftp://ftp.radio.local/archive"), ftp.Host);
            Assert.Equal("ext", ftp.UserName);
            Assert.Equal("ftp-secret", ftp.Password);
        }
    }
}

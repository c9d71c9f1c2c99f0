using System;
using Xunit;

namespace EASendMail.Tests
{
    public class SmtpServerTests
    {
        [Fact]
        public void ParsesHostAndPort()
        {
            SmtpServer server = "mail.example.com 587";
            Assert.Equal("mail.example.com", server.Server);
            Assert.Equal(587, server.Port);
            Assert.Equal(25, new SmtpServer("mail.example.com nonsense").Port);
            Assert.Equal(25, new SmtpServer("mail.example.com").Port);
        }

        [Fact]
        public void CopiesValidatesAndHidesPasswords()
        {
            var server = new SmtpServer("mail.example.com", 465)
            {
                User = "me", Password = "pw", ConnectType = SmtpConnectType.ConnectDirectSSL, SocksProxyServer = "proxy",
                SocksProxyPassword = "pp", Protocol = ServerProtocol.ExchangeEWS, PIPELINING = true
            };
            SmtpServer copy = server.Copy();
            Assert.Equal(server.ToConversationString(), copy.ToConversationString());
            string text = copy.ToConversationString();
            Assert.Contains("Port: 465\r\n", text);
            Assert.Contains("Password: ********\r\n", text);
            Assert.Contains("SocksProxyPassword: ********\r\n", text);
            Assert.DoesNotContain("pw", text.Replace("Password", ""));
            copy.Validate();

            copy.Password = "";
            Assert.Equal("User and Password for Exchange Web Service is required!", Assert.Throws<Exception>(() => copy.Validate()).Message);
            copy.UseDefaultCredentials = true;
            copy.Validate();
            var webdav = new SmtpServer("") { Protocol = ServerProtocol.ExchangeWebDav };
            Assert.Equal("Server Address for Exchange WebDAV is required!", Assert.Throws<Exception>(() => webdav.Validate()).Message);
            new SmtpServer("").Validate();
        }

        [Fact]
        public void LocalHostNameComesFromKernel32()
        {
            string expected = System.Net.Dns.GetHostName().ToLower();
            if (expected.IndexOf('.') == -1) expected += ".domain";
            Assert.Equal(expected, new SmtpServer("x").HeloDomain);
        }
    }
}

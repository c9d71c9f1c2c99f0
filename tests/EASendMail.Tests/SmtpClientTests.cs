using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Xunit;

namespace EASendMail.Tests
{
    public class SmtpClientTests
    {
        [Fact]
        public void SendsAMailThatArrivesWhole()
        {
            using var smtp = new TestSmtpServer();
            byte[] attachment = Encoding.UTF8.GetBytes("attached\r\n.dot line");
            SmtpMail mail = SmtpMailTests.NewMail(text: "Hi\r\n.starts with a dot\r\n..two\r\n", html: "<p>Hi</p>", attachment: attachment);
            mail.Headers.ReplaceHeader("Bcc", "hidden@b.test");
            mail.Recipients.Add("hidden@b.test");
            SmtpServer server = smtp.Server();
            server.Protocol = ServerProtocol.ExchangeEWS;
            new SmtpClient().SendMail(server, mail);

            ReceivedMail received = smtp.WaitForMail();
            Assert.StartsWith("HELO ", received.Helo);
            Assert.Equal("MAIL FROM:<from@a.test>", received.MailFrom);
            Assert.Equal(new[] { "RCPT TO:<to@a.test>", "RCPT TO:<hidden@b.test>" }, received.Recipients);
            var message = SmtpMailTests.Parse(received.Data);
            Assert.Equal("Grüße aus Köln", message.Subject);
            Assert.Equal("Hi\n.starts with a dot\n..two\n", message.TextBody);
            Assert.Equal("<p>Hi</p>", message.HtmlBody);
            Assert.Empty(message.Bcc);
            var bytes = new MemoryStream();
            ((MimeKit.MimePart)message.Attachments.Single()).Content.DecodeTo(bytes);
            Assert.Equal(attachment, bytes.ToArray());
        }

        [Theory]
        [InlineData(SmtpAuthType.AuthLogin, "LOGIN")]
        [InlineData(SmtpAuthType.AuthPlain, "PLAIN")]
        [InlineData(SmtpAuthType.AuthCramMd5, "CRAM-MD5")]
        [InlineData(SmtpAuthType.AuthAuto, "CRAM-MD5")]
        public void AuthenticatesWithEachMethod(SmtpAuthType type, string method)
        {
            using var smtp = new TestSmtpServer { Auth = "PLAIN LOGIN CRAM-MD5" };
            SmtpServer server = smtp.Server();
            server.User = "user";
            server.Password = "secret";
            server.AuthType = type;
            new SmtpClient().SendMail(server, SmtpMailTests.NewMail());
            Assert.Equal(method, smtp.WaitForMail().AuthMethod);

            server.Password = "wrong";
            var error = Assert.Throws<Exception>(() => new SmtpClient().SendMail(server, SmtpMailTests.NewMail()));
            Assert.StartsWith("535", error.Message);
        }

        [Fact]
        public void AutoAuthenticationFallsBackToLoginThenPlain()
        {
            using var smtp = new TestSmtpServer { Auth = "PLAIN LOGIN" };
            SmtpServer server = smtp.Server();
            server.User = "user";
            server.Password = "secret";
            new SmtpClient().SendMail(server, SmtpMailTests.NewMail());
            Assert.Equal("LOGIN", smtp.WaitForMail().AuthMethod);
            smtp.Auth = "PLAIN";
            new SmtpClient().SendMail(server, SmtpMailTests.NewMail());
            Assert.Equal("PLAIN", smtp.WaitForMail(2).AuthMethod);
        }

        [Fact]
        public void UpgradesWithStartTlsOrConnectsWithTls()
        {
            using var smtp = new TestSmtpServer { StartTls = true };
            SmtpServer server = smtp.Server();
            server.ConnectType = SmtpConnectType.ConnectSTARTTLS;
            new SmtpClient().SendMail(server, SmtpMailTests.NewMail());
            Assert.True(smtp.WaitForMail().Tls);

            smtp.StartTls = false;
            Assert.Contains("STARTTLS", Assert.Throws<Exception>(() => new SmtpClient().SendMail(server, SmtpMailTests.NewMail())).Message);

            using var tls = new TestSmtpServer { DirectTls = true };
            server = tls.Server();
            server.ConnectType = SmtpConnectType.ConnectDirectSSL;
            new SmtpClient().SendMail(server, SmtpMailTests.NewMail());
            Assert.True(tls.WaitForMail().Tls);

            tls.Certificate = TestSmtpServer.CreateCertificate();
            Assert.Throws<AuthenticationException>(() => new SmtpClient().SendMail(server, SmtpMailTests.NewMail()));
        }

        [Fact]
        public void RefusedRecipientRaisesTheServerReply()
        {
            using var smtp = new TestSmtpServer();
            var error = Assert.Throws<Exception>(() => new SmtpClient().SendMail(smtp.Server(), SmtpMailTests.NewMail("refused@a.test")));
            Assert.Equal("550 5.1.1 no such user here", error.Message);
            Assert.Empty(smtp.Mails);
        }

        [Fact]
        public void DeliveryNotificationNeedsServerSupport()
        {
            using var smtp = new TestSmtpServer { Dsn = true };
            SmtpMail mail = SmtpMailTests.NewMail();
            mail.DeliveryNotification = DeliveryNotificationOptions.OnSuccess | DeliveryNotificationOptions.OnFailure;
            new SmtpClient().SendMail(smtp.Server(), mail);
            Assert.Equal("RCPT TO:<to@a.test> NOTIFY=SUCCESS,FAILURE", smtp.WaitForMail().Recipients.Single());

            SmtpServer never = smtp.Server();
            never.DeliveryNotification = DeliveryNotificationOptions.Never;
            new SmtpClient().SendMail(never, SmtpMailTests.NewMail());
            Assert.Equal("RCPT TO:<to@a.test> NOTIFY=NEVER", smtp.WaitForMail(2).Recipients.Single());

            smtp.Dsn = false;
            Assert.Contains("delivery status notification", Assert.Throws<Exception>(() => new SmtpClient().SendMail(smtp.Server(), mail)).Message);
            mail.IgnoreDeliveryNotificationError = true;
            new SmtpClient().SendMail(smtp.Server(), mail);
            Assert.Equal("RCPT TO:<to@a.test>", smtp.WaitForMail(3).Recipients.Single());
            Assert.StartsWith("EHLO ", smtp.WaitForMail(3).Helo);
        }

        [Fact]
        public void PipelinesWhenBothSidesCan()
        {
            using var smtp = new TestSmtpServer { Pipelining = true };
            SmtpServer server = smtp.Server();
            server.PIPELINING = true;
            server.MailFrom = "bounce@a.test";
            new SmtpClient().SendMail(server, SmtpMailTests.NewMail("x@a.test, y@a.test"));
            ReceivedMail received = smtp.WaitForMail();
            Assert.True(received.Pipelined);
            Assert.Equal("MAIL FROM:<bounce@a.test>", received.MailFrom);
            Assert.Equal(2, received.Recipients.Count);

            server.PIPELINING = false;
            new SmtpClient().SendMail(server, SmtpMailTests.NewMail());
            Assert.False(smtp.WaitForMail(2).Pipelined);
        }

        [Fact]
        public void SendsThroughSocks5Proxy()
        {
            using var smtp = new TestSmtpServer();
            int port = FreePort();
            using Process proxy = Process.Start("microsocks", $"-i 127.0.0.1 -p {port} -u proxyuser -P proxypass");
            try
            {
                SmtpServer server = smtp.Server();
                server.SocksProxyServer = "127.0.0.1";
                server.SocksProxyPort = port;
                server.SocksProxyUser = "proxyuser";
                server.SocksProxyPassword = "proxypass";
                for (int i = 0; i < 50; i++)
                {
                    try { new SmtpClient().SendMail(server, SmtpMailTests.NewMail()); break; }
                    catch (SocketException) { System.Threading.Thread.Sleep(100); }
                }
                Assert.Equal("MAIL FROM:<from@a.test>", smtp.WaitForMail().MailFrom);
                server.SocksProxyPassword = "bad";
                Assert.Contains("SOCKS5", Assert.Throws<Exception>(() => new SmtpClient().SendMail(server, SmtpMailTests.NewMail())).Message);
            }
            finally { proxy.Kill(); }
        }

        [Fact]
        public void BindsTheLocalEndPoint()
        {
            using var smtp = new TestSmtpServer();
            int port = FreePort();
            var client = new SmtpClient { BindEndPoint = new IPEndPoint(IPAddress.Loopback, port) };
            client.SendMail(smtp.Server(), SmtpMailTests.NewMail());
            smtp.WaitForMail();
            client.BindEndPoint = new IPEndPoint(IPAddress.Parse("192.0.2.1"), 0);
            Assert.ThrowsAny<SocketException>(() => client.SendMail(smtp.Server(), SmtpMailTests.NewMail()));
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

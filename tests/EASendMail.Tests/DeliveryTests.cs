using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace EASendMail.Tests
{
    public class BatchTests
    {
        /// <summary>
        /// One callback per mail, giving the server used, the mail, and the error or null.
        /// </summary>
        sealed class Report { public SmtpServer Server; public SmtpMail Mail; public Exception Error; }

        static List<Report> Run(SmtpClient client, int threads, SmtpServer[] servers, SmtpMail[] mails, int expected)
        {
            var reports = new List<Report>();
            client.OnBatchSendMail += (object sender, SmtpServer server, SmtpMail mail, Exception ep, ref bool cancel) =>
            {
                // Batch threads may call back at the same time, so the list is guarded.
                lock (reports) reports.Add(new Report { Server = server, Mail = mail, Error = ep });
                // A 550 refusal cancels the rest only when one thread is used, so the two-thread
                // test sees every mail.
                cancel = ep != null && ep.Message.StartsWith("550") && threads == 1;
            };
            // BatchSendMail returns before the mails are done, so the loops below wait for the
            // reports.
            client.BatchSendMail(threads, servers, mails);
            // Waits up to 200 × 50 ms = 10 s for the expected count.
            for (int i = 0; i < 200 && reports.Count < expected; i++) Thread.Sleep(50);
            // A further pause lets any report past the expected count arrive, so tests can assert
            // exact counts.
            Thread.Sleep(200);
            return reports;
        }

        [Fact]
        public void SendsEachMailOnceThroughTheServerItsIndexChooses()
        {
            using var first = new TestSmtpServer();
            using var second = new TestSmtpServer();
            SmtpMail[] mails = Enumerable.Range(0, 5).Select(i => SmtpMailTests.NewMail(i == 3 ? "refused@a.test" : $"r{i}@a.test")).ToArray();
            List<Report> reports = Run(new SmtpClient(), 2, new[] { first.Server(), second.Server() }, mails, 5);

            Assert.Equal(5, reports.Count);
            Assert.Equal(mails, reports.Select(r => r.Mail).OrderBy(m => Array.IndexOf(mails, m)));
            Assert.Equal("550 5.1.1 no such user here", reports.Single(r => r.Error != null).Error.Message);
            Assert.Equal(new[] { "RCPT TO:<r0@a.test>" }, first.Mails.Select(m => m.Recipients.Single()));
            // Sorted because the threads can finish in any order.
            Assert.Equal(new[] { "RCPT TO:<r1@a.test>", "RCPT TO:<r2@a.test>", "RCPT TO:<r4@a.test>" },
                second.Mails.Select(m => m.Recipients.Single()).OrderBy(r => r));
        }

        [Fact]
        public void CancellingFromTheEventStopsTheRest()
        {
            using var smtp = new TestSmtpServer();
            SmtpMail[] mails = { SmtpMailTests.NewMail("r0@a.test"), SmtpMailTests.NewMail("refused@a.test"), SmtpMailTests.NewMail("r2@a.test") };
            List<Report> reports = Run(new SmtpClient(), 1, new[] { smtp.Server() }, mails, 2);
            Assert.Equal(2, reports.Count);
            // Once the refusal cancels, the third mail is never sent.
            Assert.Single(smtp.Mails);
        }
    }

    public class QueueTests
    {
        [Fact]
        public void QueuesAMailToTheService()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            using var stop = new CancellationTokenSource();
            var service = new Thread(() => EASendMailService.Program.Run(folder, stop.Token));
            service.Start();
            // Waits up to 100 × 20 ms = 2 s for the service's socket.
            for (int i = 0; i < 100 && !File.Exists(EASendMailService.Program.SocketPath); i++) Thread.Sleep(20);

            SmtpMail mail = SmtpMailTests.NewMail("to@a.test, other@b.test");
            mail.Headers.ReplaceHeader("Bcc", "hidden@b.test");
            new SmtpClient().SendMailToQueue(new SmtpServer("mail.a.test", 587) { User = "me" }, mail);
            new SmtpClient().SendMailToQueue(new SmtpServer("exchange.a.test") { Protocol = ServerProtocol.ExchangeEWS }, mail);
            // false sorts first, so the SMTP entry is queued[0] and the ExchangeEWS one
            // (protocol="2") is queued[1].
            string[] queued = Directory.GetFiles(folder).Select(File.ReadAllText).OrderBy(t => t.Contains("protocol=\"2\"")).ToArray();
            // The files are read before the service stops.
            stop.Cancel();
            service.Join();

            Assert.Equal(2, queued.Length);
            Assert.StartsWith("X-Delivery-Server:;host=\"mail.a.test\";\r\n\tport=\"587\";\r\n\tuser=\"me\";", queued[0]);
            Assert.Contains("\r\nX-Sender:\"Sender\" <from@a.test>\r\n", queued[0]);
            Assert.Contains("\r\nX-Rcpt-To:<to@a.test>,\r\n\t<other@b.test>\r\n", queued[0]);
            Assert.Contains("\r\nSubject: =?utf-8?B?", queued[0]);
            // Bcc is left out of the SMTP queue file but kept for ExchangeEWS.
            Assert.DoesNotContain("Bcc:", queued[0]);
            Assert.Contains("protocol=\"2\"", queued[1]);
            Assert.Contains("\r\nBcc: hidden@b.test\r\n", queued[1]);

            var error = Assert.Throws<Win32Exception>(() => new SmtpClient().SendMailToQueue(null, mail));
            Assert.Equal(2, error.NativeErrorCode);
        }
    }

    public sealed class DnsFixture : IDisposable
    {
        readonly Process m_dnsmasq;

        public DnsFixture()
        {
            // -k keeps dnsmasq in the foreground so Kill stops it. It answers only for .test and
            // localhost, and gives a.test two MX hosts.
            m_dnsmasq = Process.Start(new ProcessStartInfo("dnsmasq",
                "-k --port=53 --listen-address=127.0.0.1 --bind-interfaces --no-resolv --no-hosts --user=root --pid-file= " +
                "--local=/test/ --local=/localhost/ --host-record=localhost,127.0.0.1 --host-record=nomx.test,127.0.0.1 " +
                "--mx-host=a.test,localhost,10 --mx-host=a.test,unreachable.invalid,5 --mx-host=b.test,localhost,10") { RedirectStandardError = true });
            // Polls up to 50 × 100 ms = 5 s until dnsmasq answers.
            for (int i = 0; i < 50; i++)
            {
                try { DnsQueryEx.QueryServers("a.test", "127.0.0.1"); break; }
                catch (Win32Exception) { Thread.Sleep(100); }
            }
        }

        public void Dispose() => m_dnsmasq.Kill();
    }

    public class DnsTests : IClassFixture<DnsFixture>
    {
        [Fact]
        public void QueriesMxRecordsByPreference()
        {
            SmtpServer[] servers = DnsQueryEx.QueryServers("someone@a.test", "127.0.0.1");
            // Lower preference comes first: 5 before 10.
            Assert.Equal(new[] { "unreachable.invalid", "localhost" }, servers.Select(s => s.Server));
            Assert.Equal(new ushort[] { 5, 10 }, servers.Select(s => s.MXPreference));
            // A name with an address record but no MX gives itself as the one server.
            Assert.Equal("localhost", DnsQueryEx.QueryServers("localhost", "127.0.0.1").Single().Server);
            Assert.Equal(9003, Assert.Throws<Win32Exception>(() => DnsQueryEx.QueryServers("nosuch.test")).NativeErrorCode);
        }

        [Fact]
        public void DeliversStraightToEachDomainsMailServer()
        {
            // Port 25, where direct delivery to the MX hosts connects.
            using var smtp = new TestSmtpServer(25);
            SmtpMail mail = SmtpMailTests.NewMail("x@a.test, y@b.test, z@a.test");
            // A null server means delivery goes through each domain's MX records.
            // unreachable.invalid is listed first for a.test, so delivery has to go on to
            // localhost.
            new SmtpClient().SendMail(null, mail);
            smtp.WaitForMail(2);
            // One transaction per domain holds all of that domain's recipients, and both copies
            // carry the same Message-Id.
            Assert.Equal(new[] { "RCPT TO:<x@a.test>", "RCPT TO:<z@a.test>" }, smtp.Mails[0].Recipients);
            Assert.Equal(new[] { "RCPT TO:<y@b.test>" }, smtp.Mails[1].Recipients);
            Assert.Equal(SmtpMailTests.Parse(smtp.Mails[0].Data).MessageId, SmtpMailTests.Parse(smtp.Mails[1].Data).MessageId);

            mail.Recipients = "nobody@nomx.test";
            Assert.ThrowsAny<Exception>(() => new SmtpClient().SendMail(new SmtpServer(""), mail));
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using MimeKit;
using Xunit;

namespace EASendMail.Tests
{
    public class SmtpMailTests
    {
        // An SmtpMail made behind the licence check: the constructor runs on an uninitialized object, its field
        // initializers and the MimePart constructor run, and only the check's refusal is caught.
        public static SmtpMail UncheckedMail()
        {
            var mail = (SmtpMail)RuntimeHelpers.GetUninitializedObject(typeof(SmtpMail));
            try
            {
                typeof(SmtpMail).GetConstructor(new[] { typeof(string) }).Invoke(mail, new object[] { "" });
            }
            catch (TargetInvocationException)
            {
            }
            return mail;
        }

        public static SmtpMail NewMail(string to = "to@a.test", string text = "Hello world", string html = null, byte[] attachment = null)
        {
            SmtpMail mail = UncheckedMail();
            mail.From = "Sender <from@a.test>";
            mail.Recipients = to;
            mail.Headers.ReplaceHeader("To", to);
            mail.Headers.ReplaceHeader("Subject", "Grüße aus Köln");
            var textPart = new MimePart();
            textPart.Headers.ReplaceHeader("Content-Type", "text/plain; charset=\"utf-8\"");
            textPart.UnencodeContent = Encoding.UTF8.GetBytes(text);
            mail.MimeParts.Add(textPart);
            if (html != null)
            {
                var htmlPart = new MimePart();
                htmlPart.Headers.ReplaceHeader("Content-Type", "text/html; charset=\"utf-8\"");
                htmlPart.UnencodeContent = Encoding.UTF8.GetBytes(html);
                mail.MimeParts.Add(htmlPart);
            }
            if (attachment != null)
            {
                var file = new Attachment();
                file.Load("data.bin", attachment);
                mail.MimeParts.Add(file);
            }
            return mail;
        }

        public static MimeMessage Parse(byte[] data) => MimeMessage.Load(new MemoryStream(data));

        [Fact]
        public void ComposesAMessage()
        {
            SmtpMail mail = NewMail(text: "Plain ü", html: "<b>bold</b>", attachment: new byte[] { 0, 1, 2, 255 });
            mail.Headers.ReplaceHeader("Bcc", "hidden@b.test");
            mail.Headers.ReplaceHeader("To", "Zoë <to@a.test>");
            byte[] data = mail.GetEncodedContent(ServerProtocol.SMTP);
            Assert.Contains("\r\nTo: \"=?utf-8?B?", Encoding.ASCII.GetString(data));
            MimeMessage message = Parse(data);
            Assert.Equal("Grüße aus Köln", message.Subject);
            Assert.Equal("from@a.test", message.From.Mailboxes.Single().Address);
            Assert.Equal("Sender", message.From.Mailboxes.Single().Name);
            Assert.Equal("to@a.test", message.To.Mailboxes.Single().Address);
            Assert.Equal("Zoë", message.To.Mailboxes.Single().Name);
            Assert.Empty(message.Bcc);
            Assert.NotNull(message.MessageId);
            Assert.True(message.Date > DateTimeOffset.Now.AddMinutes(-5));
            Assert.Equal("Plain ü", message.TextBody);
            Assert.Equal("<b>bold</b>", message.HtmlBody);
            var file = (MimeKit.MimePart)message.Attachments.Single();
            Assert.Equal("data.bin", file.FileName);
            var bytes = new MemoryStream();
            file.Content.DecodeTo(bytes);
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, bytes.ToArray());

            MimeMessage exchange = Parse(mail.GetEncodedContent(ServerProtocol.ExchangeEWS));
            Assert.Equal("hidden@b.test", exchange.Bcc.Mailboxes.Single().Address);
        }

        [Fact]
        public void SinglePartMailNamesItsEncoding()
        {
            SmtpMail mail = UncheckedMail();
            mail.From = "from@a.test";
            mail.UnencodeContent = Encoding.UTF8.GetBytes("only text é");
            string text = Encoding.UTF8.GetString(mail.GetEncodedContent(ServerProtocol.SMTP));
            Assert.Contains("Content-Transfer-Encoding: quoted-printable\r\n", text);
            Assert.Equal("only text é\n", Parse(Encoding.UTF8.GetBytes(text)).TextBody);
        }

        [Fact]
        public void RefusesAnInvalidLicence()
        {
            Assert.Throws<Exception>(() => new SmtpMail("free"));
            Assert.Throws<Exception>(() => new SmtpMail("ES-B1234-12345-ABCDEFABCDEFABCDEFABCDEFABCDEFABCDEFAB"));
        }
    }
}

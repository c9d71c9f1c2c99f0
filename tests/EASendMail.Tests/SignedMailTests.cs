using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Crypto;
using Xunit;

namespace EASendMail.Tests
{
    public class SmimeTests
    {
        /// <summary>The signed part exactly as sent, and its signature, both checked by SignedCms</summary>
        static MimeEntity Verify(byte[] raw)
        {
            var signed = (MultipartSigned)MimeEntity.Load(new MemoryStream(raw));
            string text = Encoding.UTF8.GetString(raw);
            // The signed content runs from after the first delimiter up to the CRLF before the
            // next boundary, since that CRLF belongs to the delimiter.
            string delimiter = "\r\n--" + signed.Boundary + "\r\n";
            int start = text.IndexOf(delimiter) + delimiter.Length;
            int end = text.IndexOf("\r\n--" + signed.Boundary, start);
            // The bytes are cut from the raw text rather than rewritten by MimeKit, so they are
            // exactly what was signed.
            byte[] content = Encoding.UTF8.GetBytes(text.Substring(start, end - start));
            var signature = new MemoryStream();
            ((MimeKit.MimePart)signed[1]).Content.DecodeTo(signature);
            var cms = new SignedCms(new ContentInfo(content), true);
            cms.Decode(signature.ToArray());
            // Checks only the signature, because the test CA is not trusted by the system.
            cms.CheckSignature(true);
            Assert.Equal(TestCertificates.Leaf.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
            return MimeEntity.Load(new MemoryStream(content));
        }

        static byte[] Decrypt(MimeEntity entity)
        {
            // Substring(14) drops "Content-Type: ", and folds and quotes are removed so parameter
            // layout does not matter.
            Assert.Equal("application/pkcs7-mime; smime-type=enveloped-data; name=smime.p7m", entity.ContentType.ToString().Replace("\r\n\t", "").Replace("\"", "").Substring(14));
            var data = new MemoryStream();
            ((MimeKit.MimePart)entity).Content.DecodeTo(data);
            var cms = new EnvelopedCms();
            cms.Decode(data.ToArray());
            cms.Decrypt(new X509Certificate2Collection(TestCertificates.Recipient));
            return cms.ContentInfo.Content;
        }

        /// <summary>
        /// Loads the certificate only, without the private key, since encrypting needs just the
        /// recipient's public key.
        /// </summary>
        static Certificate Public(X509Certificate2 certificate)
        {
            var cert = new Certificate();
            cert.Load(certificate.RawData);
            return cert;
        }

        [Fact]
        public void SignsWhenTheSenderHasACertificate()
        {
            SmtpMail mail = SmtpMailTests.NewMail(html: "<p>signed</p>");
            mail.From.Certificate = TestCertificates.Load();
            MimeMessage message = SmtpMailTests.Parse(mail.GetEncodedContent(ServerProtocol.SMTP));
            Assert.Equal("Grüße aus Köln", message.Subject);
            var signed = (MultipartSigned)message.Body;
            Assert.Equal("application/pkcs7-signature", signed.ContentType.Parameters["protocol"]);
            // The case of micalg is not fixed, so it is compared in lowercase.
            Assert.Equal("sha1", signed.ContentType.Parameters["micalg"].ToLower());
            var bodyStart = Encoding.UTF8.GetString(mail.GetEncodedContent(ServerProtocol.SMTP));
            // Verify needs the text from the multipart/signed header onward, so the message
            // headers are cut off.
            MimeEntity content = Verify(Encoding.UTF8.GetBytes(bodyStart.Substring(bodyStart.IndexOf("Content-Type: multipart/signed"))));
            Assert.Equal("<p>signed</p>", ((Multipart)content).OfType<TextPart>().Last().Text);
        }

        [Fact]
        public void EncryptsWhenEveryRecipientHasACertificate()
        {
            // A recipient with a certificate and none on the sender gives a mail that is encrypted
            // but not signed.
            SmtpMail mail = SmtpMailTests.NewMail(text: "secret");
            ((MailAddress)mail.Recipients[0]).Certificate = Public(TestCertificates.Recipient);
            MimeMessage message = SmtpMailTests.Parse(mail.GetEncodedContent(ServerProtocol.SMTP));
            Assert.Equal("to@a.test", message.To.Mailboxes.Single().Address);
            var inner = MimeEntity.Load(new MemoryStream(Decrypt(message.Body)));
            Assert.Equal("secret", ((Multipart)inner).OfType<TextPart>().Single().Text);

            // With a sender certificate as well, the envelope holds a signed entity.
            mail.From.Certificate = TestCertificates.Load();
            message = SmtpMailTests.Parse(mail.GetEncodedContent(ServerProtocol.SMTP));
            var signedContent = Verify(Decrypt(message.Body));
            Assert.Equal("secret", ((Multipart)signedContent).OfType<TextPart>().Single().Text);

            // With no sender certificate and a recipient lacking one, the mail is neither signed
            // nor encrypted.
            mail.From.Certificate = new Certificate();
            mail.Recipients.Add("other@b.test");
            message = SmtpMailTests.Parse(mail.GetEncodedContent(ServerProtocol.SMTP));
            Assert.Equal("secret", message.TextBody);
        }
    }

    public class DkimTests
    {
        sealed class KeyLocator : DkimPublicKeyLocatorBase
        {
            /// <summary>
            /// The leaf's public key in DKIM record form, served for any domain and selector, so no
            /// DNS lookup happens.
            /// </summary>
            readonly string m_record = "v=DKIM1; k=rsa; p=" + Convert.ToBase64String(TestCertificates.Leaf.PublicKey.ExportSubjectPublicKeyInfo());
            public override AsymmetricKeyParameter LocatePublicKey(string methods, string domain, string selector, CancellationToken token = default) => GetPublicKey(m_record);
            public override Task<AsymmetricKeyParameter> LocatePublicKeyAsync(string methods, string domain, string selector, CancellationToken token = default) => Task.FromResult(GetPublicKey(m_record));
        }

        static string Settings(string extra)
        {
            // A new file per call, so theory cases never share settings.
            string file = Path.Combine(TestCertificates.Folder, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, $"dk_s: sel\r\ndk_d: a.test\r\nPFXPath: {TestCertificates.Pfx}\r\nPFXPassword: pw\r\n{extra}");
            return file;
        }

        /// <summary>
        /// Double and trailing spaces and trailing blank lines exercise body canonicalization.
        /// </summary>
        static byte[] Send(string settings, string text = "Hello  world \r\n\r\nsecond line\r\n\r\n")
        {
            SmtpMail mail = SmtpMailTests.NewMail(text: text);
            // X-DK-File points the signer at its settings and must not reach the output.
            mail.Headers.ReplaceHeader("X-DK-File", Settings(settings));
            return mail.GetEncodedContent(ServerProtocol.SMTP);
        }

        static bool Verify(byte[] raw)
        {
            MimeMessage message = SmtpMailTests.Parse(raw);
            var verifier = new DkimVerifier(new KeyLocator());
            return verifier.Verify(message, message.Headers.First(h => h.Id == HeaderId.DkimSignature));
        }

        static byte[] Replace(byte[] raw, string from, string to) => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(raw).Replace(from, to));

        [Theory]
        [InlineData("method: relaxed\r\n")]
        [InlineData("method: simple\r\nSignedHeader: From:Subject:To\r\n")]
        [InlineData("method: relaxed\r\nSignPart: 1\r\nSignLength: 20\r\n")]
        public void DkimSignatureVerifies(string settings)
        {
            // DomainKey: no leaves only the DKIM signature.
            byte[] raw = Send(settings + "DomainKey: no\r\n");
            string text = Encoding.UTF8.GetString(raw);
            Assert.StartsWith("DKIM-Signature: v=1; a=rsa-sha256; ", text);
            Assert.DoesNotContain("X-DK-File", text);
            Assert.DoesNotContain("DomainKey-Signature", text);
            Assert.True(Verify(raw));
            // Changing the encoded word's B to b must break the signature in every mode, since
            // header values keep their case.
            Assert.False(Verify(Replace(raw, "=?utf-8?B?", "=?utf-8?b?")));
            // Only when SignLength limits the signed body may later text change without breaking
            // the signature.
            Assert.Equal(settings.Contains("SignLength"), Verify(Replace(raw, "second line", "second lime")));
        }

        [Fact]
        public void DomainKeySignatureVerifiesOverNofwsHeadersAndBody()
        {
            byte[] raw = Send("DKIM: no\r\nSignedHeader: From:Subject\r\n");
            string text = Encoding.UTF8.GetString(raw);
            Assert.DoesNotContain("DKIM-Signature", text);
            string header = text.Substring(0, text.IndexOf("\r\n"));
            Assert.StartsWith("DomainKey-Signature: a=rsa-sha1; c=nofws; d=a.test; s=sel; q=dns; h=From:Subject; b=", header);
            byte[] signature = Convert.FromBase64String(header.Substring(header.IndexOf("b=") + 2));

            // RFC 4870 nofws: the signed header lines and the body, without any whitespace, lines ending in CRLF
            string rest = text.Substring(header.Length + 2);
            int split = rest.IndexOf("\r\n\r\n");
            // Unfolds continuation lines before stripping whitespace.
            string[] lines = rest.Substring(0, split).Replace("\r\n\t", "").Replace("\r\n ", "").Split("\r\n");
            var canonical = new StringBuilder();
            foreach (string name in new[] { "From:", "Subject:" })
                canonical.Append(string.Concat(lines.First(l => l.StartsWith(name)).Where(c => c != ' ' && c != '\t')) + "\r\n");
            canonical.Append("\r\n");
            // Whitespace is removed from every body line and trailing empty lines are dropped,
            // then one CRLF ends the body.
            string body = string.Join("\r\n", rest.Substring(split + 4).Split("\r\n").Select(l => string.Concat(l.Where(c => c != ' ' && c != '\t')))).TrimEnd('\r', '\n') + "\r\n";
            canonical.Append(body);
            // a=rsa-sha1, so the check uses SHA-1 with PKCS#1 v1.5.
            Assert.True(TestCertificates.Leaf.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(canonical.ToString()), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }
    }
}

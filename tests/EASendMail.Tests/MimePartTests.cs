using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace EASendMail.Tests
{
    public class MimePartTests
    {
        /// <summary>
        /// A part holding only encoded bytes and the encoding header, so reading UnencodeContent
        /// decodes them.
        /// </summary>
        static MimePart Decoded(MimePart source, string encoding)
        {
            var part = new MimePart();
            part.Headers.ReplaceHeader("Content-Transfer-Encoding", encoding);
            part.m_encodedContent = source.EncodedContent;
            return part;
        }

        [Fact]
        public void QuotedPrintableRoundTripsAndProtectsDotsAndSpaces()
        {
            // Covers UTF-8, '=', a leading dot, a trailing space, a 200-character line, and a
            // final dot without CRLF.
            string text = "Grüße = 100%\r\n.leading dot\r\ntrailing space \r\n" + new string('x', 200) + "\r\n.";
            var part = new MimePart { UnencodeContent = Encoding.UTF8.GetBytes(text) };
            string encoded = Encoding.ASCII.GetString(part.EncodedContent);
            // ü and ß are two UTF-8 bytes each, giving four escapes, and '=' itself becomes =3D.
            Assert.Contains("Gr=C3=BC=C3=9Fe =3D 100%", encoded);
            // No encoded line may start with a dot.
            Assert.DoesNotContain("\n.", encoded);
            // The final dot is escaped and a CRLF added, which the round trip below expects.
            Assert.EndsWith("=2E\r\n", encoded);
            foreach (string line in encoded.Split("\r\n"))
                Assert.True(line.Length <= 76, line);
            Assert.Equal(text + "\r\n", Encoding.UTF8.GetString(Decoded(part, "quoted-printable").UnencodeContent));
        }

        [Fact]
        public void Base64RoundTripsInWrappedLines()
        {
            // 1000 bytes encode to 1336 Base64 characters (334 groups of 4), so there are several
            // wrapped lines. The fixed seed keeps the data the same each run.
            byte[] data = new byte[1000];
            new Random(1).NextBytes(data);
            var part = new MimePart { TransferEncoding = TransferEncodingType.EncodingBase64, UnencodeContent = data };
            string encoded = Encoding.ASCII.GetString(part.EncodedContent);
            Assert.Equal(Convert.ToBase64String(data), encoded.Replace("\r\n", ""));
            Assert.True(encoded.Split("\r\n")[0].Length <= 76);
            Assert.Equal(data, Decoded(part, "base64").UnencodeContent);
        }

        [Fact]
        public async Task WrapsMultiByteTextOnWholeCharacters()
        {
            // Each repeat is 22 UTF-8 bytes (9 Cyrillic letters of 2 bytes plus 4 ASCII), 440 in
            // all, so wrapping at 76 bytes must not split a letter.
            string text = string.Concat(Enumerable.Repeat("Привет, мир! ", 20));
            // The timeout makes a wrap loop that never advances fail instead of hang.
            string wrapped = await Task.Run(() => MimeUtils.WrapText(Encoding.UTF8.GetBytes(text), 76, "\r\n", "utf-8")).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(text, wrapped.Replace("\r\n", ""));
            foreach (string line in wrapped.Split("\r\n"))
                Assert.True(Encoding.UTF8.GetByteCount(line) <= 76, line);
        }

        [Fact]
        public void AttachmentLoadsNamesAndSaves()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string file = Path.Combine(dir, "report.pdf");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4 });
            var attachment = new Attachment();
            attachment.Load(file);
            Assert.Equal("report.pdf", attachment.Name);
            Assert.StartsWith("application/pdf;", attachment.Headers.GetValueOfKey("Content-Type"));
            Assert.Equal("base64", attachment.Headers.GetValueOfKey("Content-Transfer-Encoding"));
            // Base64 of the bytes 1, 2, 3, 4.
            Assert.Equal("AQIDBA==", Encoding.ASCII.GetString(attachment.EncodedContent));

            var named = new Attachment();
            // Only the part after the last backslash becomes the name, and its non-ASCII letters
            // get an encoded word.
            named.Load("C:\\docs\\überblick.txt", Encoding.UTF8.GetBytes("hallo"));
            Assert.Contains("=?utf-8?B?", named.Headers.GetValueOfKey("Content-Disposition"));
            var parsed = new Attachment();
            parsed.Headers.ReplaceHeader("Content-Disposition", named.Headers.GetValueOfKey("Content-Disposition"));
            Assert.Equal("überblick.txt", parsed.Name);

            string copy = Path.Combine(dir, "copy.txt");
            named.SaveAs(copy, true);
            Assert.Equal("hallo", File.ReadAllText(copy));
            // Without overwrite, an existing file raises IOException.
            Assert.Throws<IOException>(() => named.SaveAs(copy, false));
        }

        static MimePart Text(string type)
        {
            var part = new MimePart();
            part.Headers.ReplaceHeader("Content-Type", type);
            return part;
        }

        /// <summary>
        /// The multipart subtype comes from the children. text/plain with text/html gives
        /// alternative, and an attachment gives mixed. An attachment with a ContentID gives related
        /// and turns inline, and a pkcs7-signature part gives signed.
        /// </summary>
        [Fact]
        public void BoundaryPicksTheMultipartType()
        {
            var alternative = new MimePart();
            alternative.MimeParts.Add(Text("text/plain"));
            alternative.MimeParts.Add(Text("text/html"));
            alternative.Boundary = "b1";
            Assert.Equal("multipart/alternative;\r\n\tboundary=\"b1\"", alternative.Headers.GetValueOfKey("Content-Type"));

            var mixed = new MimePart();
            mixed.MimeParts.Add(Text("text/plain"));
            var attachment = new Attachment();
            attachment.Load("a.txt", new byte[1]);
            mixed.MimeParts.Add(attachment);
            mixed.Boundary = "b2";
            Assert.StartsWith("multipart/mixed;", mixed.Headers.GetValueOfKey("Content-Type"));

            var related = new MimePart();
            related.MimeParts.Add(Text("text/html"));
            var inline = new Attachment();
            inline.Load("logo.png", new byte[1]);
            inline.ContentID = "logo";
            related.MimeParts.Add(inline);
            related.Boundary = "b3";
            Assert.StartsWith("multipart/related;", related.Headers.GetValueOfKey("Content-Type"));
            Assert.Equal("inline", inline.Headers.GetValueOfKey("Content-Disposition"));

            var signed = new MimePart();
            signed.MimeParts.Add(Text("text/plain"));
            signed.MimeParts.Add(Text("application/pkcs7-signature; name=smime.p7s"));
            signed.Boundary = "b4";
            Assert.StartsWith("multipart/signed;\r\n\tprotocol=\"application/pkcs7-signature\";\r\n\tmicalg=SHA1", signed.Headers.GetValueOfKey("Content-Type"));
            // MimeParts accepts only parts; any other object raises InvalidCastException.
            Assert.Throws<InvalidCastException>(() => signed.MimeParts.Add((object)"text"));
        }
    }
}

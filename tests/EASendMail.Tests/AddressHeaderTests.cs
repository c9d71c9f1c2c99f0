using System;
using System.Text;
using Xunit;

namespace EASendMail.Tests
{
    public class AddressTests
    {
        [Fact]
        public void ParsesListWithQuotedNamesAndSplitsByDomain()
        {
            // Both semicolon and comma separate addresses. The comma inside the quoted name does
            // not.
            AddressCollection list = "\"Doe, John\" <john@a.test>; mary@b.test, <bob@A.TEST>";
            Assert.Equal(3, list.Count);
            var first = (MailAddress)list[0];
            Assert.Equal("Doe, John", first.Name);
            Assert.Equal("john@a.test", first.Address);
            Assert.Equal("\"Doe, John\" <john@a.test>", first.ToString());

            // Domains group without regard to case, so a.test and A.TEST form the first group, in
            // first-seen order.
            AddressCollection[] domains = list.SplitbyDomain();
            Assert.Equal(2, domains.Length);
            Assert.Equal(2, domains[0].Count);
            Assert.Equal("bob@A.TEST", ((MailAddress)domains[0][1]).Address);
            Assert.Equal("mary@b.test", ((MailAddress)domains[1][0]).Address);
        }

        [Fact]
        public void IdnDomainRoundTrips()
        {
            var address = new MailAddress("Jörg <jörg@bücher.example>");
            // Only the domain is converted to punycode. UnicodeAddress gives back the original
            // form.
            Assert.Equal("jörg@xn--bcher-kva.example", address.Address);
            Assert.Equal("jörg@bücher.example", address.UnicodeAddress);
            // With no name, only the bracketed address is printed.
            Assert.Equal("<plain@ascii.test>", new MailAddress("plain@ascii.test").ToString());
        }

        [Fact]
        public void LineBreaksInsideAnAddressStayOutOfTheEnvelope()
        {
            var address = new MailAddress("", "to@a.test\r\nRSET") { Additional = "NOTIFY=NEVER\r\nQUIT" };
            // CR and LF are dropped from both the address and Additional, so the output stays a
            // single RCPT TO line.
            Assert.Equal("RCPT TO:<to@a.testRSET> NOTIFY=NEVERQUIT\r\n", address.ToRcptToString());
        }

        [Fact]
        public void EncodesNonAsciiNameOnly()
        {
            var address = new MailAddress("Zoë", "zoe@a.test");
            string encoded = address.ToEncodedString(HeaderEncodingType.EncodingDefault, "utf-8");
            Assert.Equal("\"=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Zoë")) + "?=\" <zoe@a.test>", encoded);
            Assert.Equal("\"=?utf-8?Q?Zo=C3=AB?=\" <zoe@a.test>", address.ToEncodedString(HeaderEncodingType.EncodingQuotedPrintable, "utf-8"));
            // In Q encoding a space becomes "_", and a literal underscore becomes =5F.
            Assert.Equal("\"=?utf-8?Q?Zo=C3=AB_van=5FDijk?=\" <zoe@a.test>", new MailAddress("Zoë van_Dijk", "zoe@a.test").ToEncodedString(HeaderEncodingType.EncodingQuotedPrintable, "utf-8"));
            // An all-ASCII name is quoted but not encoded.
            Assert.Equal("\"Zoe\" <zoe@a.test>", new MailAddress("Zoe", "zoe@a.test").ToEncodedString(HeaderEncodingType.EncodingDefault, "utf-8"));
            Assert.Throws<InvalidCastException>(() => new AddressCollection().Add((object)42));
        }
    }

    public class HeaderTests
    {
        [Fact]
        public void ReplacesSearchesAndPrintsHeaders()
        {
            var headers = new HeaderCollection();
            headers.Add("Subject: first");
            headers.Add("X-Empty", "");
            headers.ReplaceHeader("subject", "second");
            headers.ReplaceHeader(new HeaderItem("X-New", "value"));
            // Key lookup ignores case. ReplaceHeader appends a key that is missing, and the empty
            // X-Empty header is not printed.
            Assert.Equal(0, headers.SearchKey("SUBJECT"));
            Assert.Equal("second", headers.GetValueOfKey("Subject"));
            Assert.Equal("Subject: second\r\nX-New: value\r\n", headers.ToString());
            headers.RemoveKey("x-new");
            Assert.Equal(-1, headers.SearchKey("X-New"));
            Assert.Throws<InvalidCastException>(() => headers.Add((object)"not an item"));
            Assert.Throws<ArgumentNullException>(() => new HeaderItem("no colon"));
        }

        [Fact]
        public void FoldsValuesAndReadsParameters()
        {
            var item = new HeaderItem("Content-Type", "text/plain;\n charset=\"utf-8\";\nname=\"a; b.txt\"");
            // A continuation line lacking leading white space gets a tab, and one already starting
            // with a space is kept.
            Assert.Equal("text/plain;\n charset=\"utf-8\";\n\tname=\"a; b.txt\"", item.HeaderValue);
            Assert.Equal("text/plain", item.SubValue(null));
            Assert.Equal("utf-8", item.SubValue("charset"));
            Assert.Equal("a; b.txt", item.SubValue("name"));
            // A missing parameter gives an empty string, not null.
            Assert.Equal("", item.SubValue("missing"));
        }

        [Fact]
        public void ReadsAHeaderByIndexWithoutItsSpacesAndLineBreak()
        {
            string key = "", value = "";
            int next = 0;
            Assert.True(MimeUtils.ReadHeaderByIndex((ByteCursor)Encoding.ASCII.GetBytes("Subject : hi \r\n\r\n"), ref key, ref value, 0, ref next));
            Assert.Equal("Subject", key);
            Assert.Equal("hi", value);
            // 15 is the index just past "Subject : hi \r\n", the start of the blank line.
            Assert.Equal(15, next);
        }
    }
}

/*
 * Builds the address and MIME-part pieces of an outgoing message and sends batches of messages on
 * worker threads. AddressCollection splits a header-style address string into MailAddress items,
 * groups them by domain and joins them back into folded header text. MimePart keeps a part's raw
 * bytes and its transfer-encoded bytes as two caches, each filled lazily from the other, and its
 * Boundary setter inspects the child parts to choose the multipart Content-Type. Attachment
 * narrows this to base64, quoted-printable or unwrapped 8-bit content loaded from a file, a URL or
 * a byte array, and derives its content headers from the file name. BatchSender hands out mails
 * from a shared index under a lock to several threads, each sending with its own SmtpClient and
 * reporting through one event that can cancel the remaining work.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Sockets;

namespace EASendMail
{
    /// <summary>
    /// List of MailAddress objects. The add, insert and set overrides either convert strings to
    /// MailAddress or reject other types with InvalidCastException, so the rest of the class casts
    /// items with "as MailAddress" without further checks.
    /// </summary>
    public sealed class AddressCollection : ArrayList
    {
        /// <summary>
        /// Separator characters for the string parser. The double quote is included only so the
        /// parser can see where quotes begin and end; it is never a split point. Newline counts as
        /// a separator here but not in the sender constructor.
        /// </summary>
        private string _szSeparator = ",;\n\"";
        public AddressCollection()
        {            
        }

        public AddressCollection(string addresses)
        {
            this.Add(addresses);
        }

        /// <summary>
        /// For a sender, newline is left out of the separators so a line break inside the value
        /// does not split it into several addresses. The default is restored right after parsing,
        /// so later string adds on this instance split on newlines again.
        /// </summary>
        internal AddressCollection(string addresses, bool isSender)
        {
            _szSeparator = isSender ? ",;\"" : ",;\n\"";
            this.Add(addresses);
            _szSeparator = ",;\n\"";
        }

        /// <summary>
        /// Removes every address whose domain matches the given one, ignoring case. After each
        /// removal the scan restarts at the same index, because RemoveAt shifts the next item into
        /// that slot; the outer loop ends when a full pass finds nothing. SplitbyDomain calls this
        /// on a working copy, and a string argument resolves here rather than to
        /// ArrayList.Remove(object).
        /// </summary>
        private void Remove(String domain)
        {
            bool found = false;
            int lastFoundIndex = 0;
            do
            {
                found = false;
                for (int i = lastFoundIndex; i < this.Count; i++)
                {
                    MailAddress addr = this[i] as MailAddress;

                    if (String.Compare(domain, addr.GetAddressDomain(), true) == 0)
                    {
                        lastFoundIndex = i;
                        this.RemoveAt(i);
                        found = true;
                        break;
                    }
                }
            } while (found);
        }

        /// <summary>
        /// Removes only the first item whose Address matches case-insensitively; later duplicates
        /// stay.
        /// </summary>
        public void Remove(MailAddress addr)
        {
            for (int i = 0; i < this.Count; i++)
            {
                MailAddress addr1 = this[i] as MailAddress;
                if (String.Compare(addr1.Address, addr.Address, true) == 0)
                {
                    this.RemoveAt(i);
                    break;
                }
            }
        }

        public AddressCollection[] SplitbyDomain()
        {
            ArrayList clts = new ArrayList();

            AddressCollection clt = Copy();
            while (clt.Count > 0)
            {
                AddressCollection c = new AddressCollection();
                // The head item seeds a new group. It is removed before the scan, so the inner
                // loop sees only the other addresses.
                MailAddress addr = clt[0] as MailAddress;
                c.Add(addr);
                clt.RemoveAt(0);
                string domain = addr.GetAddressDomain();
                for (int j = 0; j < clt.Count; j++)
                {
                    MailAddress oaddr = clt[j] as MailAddress;

                    if (String.Compare(domain, oaddr.GetAddressDomain(), true) == 0)
                    {
                        c.Add(oaddr);
                    }
                }

                // Drops every member of this group from the working copy, so the while loop moves
                // on to the next unseen domain.
                clt.Remove(domain);

                clts.Add(c);
            }

            AddressCollection[] sclts = new AddressCollection[clts.Count];

            for (int i = 0; i < clts.Count; i++)
            {
                sclts[i] = clts[i] as AddressCollection;
            }

            return sclts;
        }

        private int Add(string value)
        {
            int startpos = 0;
            int curpos = 0;

            string name = "";

            string sep = _szSeparator;
            string chs = "\"<> \t\r\n";
            bool inQuote = false;
            char[] seps = sep.ToCharArray();
            char[] chss = chs.ToCharArray();

            int count = this.Count;

            while (true)
            {
                // Each hit is a separator or a quote. When there are no more hits, the rest of the
                // string is the final piece.
                curpos = value.IndexOfAny(seps, curpos);
                if (curpos == -1)
                {

                    name = value.Substring(startpos);

                    name = name.Trim(chss);

                    if (name.Length > 0)
                    {
                        count = base.Add(new MailAddress(name));
                    }
                    break;
                }
                else
                {
                    char c = value[curpos];
                    // A quote only flips the in-quote state and never splits, so commas,
                    // semicolons and newlines inside a quoted display name stay in the piece.
                    if (c == '\"')
                    {
                        inQuote = !inQuote;
                    }

                    if (!inQuote && c != '\"')
                    {
                        name = value.Substring(startpos, curpos - startpos);

                        name = name.Trim(chss);


                        if (name.Length > 0)
                        {
                            count = base.Add(new MailAddress(name));
                        }
                        // The next piece starts just past the separator. Consecutive separators
                        // produce empty pieces, which the length check drops.
                        curpos++;
                        startpos = curpos;
                    }
                    else
                        curpos++;
                }
            }
            return count;
        }

        /// <summary>
        /// Lets a plain string be used where an AddressCollection is expected. The string is parsed
        /// with the default separators, which include newline, and Insert relies on this to turn
        /// one string into several addresses.
        /// </summary>
        public static implicit operator AddressCollection(string v)
        {
            AddressCollection clt = new AddressCollection();
            clt.Add(v);
            return clt;
        }

        public int Add(MailAddress value)
        {
            return base.Add(value);
        }

        /// <summary>
        /// The type is checked by its exact runtime type name. A MailAddress is stored as is; a
        /// string is parsed into possibly several addresses, and the index of the last one is
        /// returned.
        /// </summary>
        public override int Add(Object value)
        {
            string vtype = value.GetType().ToString();
            int i = -1;
            if (String.Compare(vtype, "EASendMail.MailAddress") == 0)
            {
                i = base.Add(value);
            }
            else if (String.Compare(vtype, "System.String") == 0)
            {            
                i = this.Add(value as string);
            }
            else
            {            
                throw new InvalidCastException("Parameter is invalid class type, object type must be MailAddress or String.");
            }
            return i;
        }

        /// <summary>
        /// Setting a string stores a single MailAddress built from the whole string without
        /// splitting it, unlike Add and Insert.
        /// </summary>
        public override Object this[int index]
        {
            get
            {
                return base[index];
            }
            set
            {
                string vtype = value.GetType().ToString();
                if (String.Compare(vtype, "EASendMail.MailAddress") == 0)
                {
                    base[index] = value;
                }
                else if (String.Compare(vtype, "System.String") == 0)
                {
                    base[index] = new MailAddress(value as string);
                }
                else
                {
                    throw new InvalidCastException("Parameter is invalid class type, object type must be MailAddress or String.");
                }
            }
        }


        /// <summary>
        /// A string value may expand to several addresses, which are all inserted from index onward
        /// in their parsed order.
        /// </summary>
        public override void Insert(int index, Object value)
        {            
            string vtype = value.GetType().ToString();
            if (String.Compare(vtype, "EASendMail.MailAddress") == 0)
            {
                base.Insert(index, value);
            }
            else if (String.Compare(vtype, "System.String") == 0)
            {
                AddressCollection cl = (AddressCollection)(value as string);
                this.InsertRange(index, cl);
            }
            else
            {
                throw new InvalidCastException("Parameter is invalid class type, object type must be MailAddress or String.");
            }
        }

        /// <summary>
        /// Every element is checked before anything is added, so one bad element leaves the
        /// collection unchanged. Strings are not accepted here.
        /// </summary>
        public override void AddRange(ICollection c)
        {
            foreach (Object o in c)
            {
                string vtype = o.GetType().ToString();
                if (String.Compare(vtype, "EASendMail.MailAddress") != 0)
                {
                    throw new InvalidCastException("Parameter is invalid class type, object type must be MailAddress.");
                }
            }

            base.AddRange(c);
        }

        /// <summary>
        /// Uses the same all-or-nothing type check as AddRange, then inserts at index.
        /// </summary>
        public override void InsertRange(int index, ICollection c)
        {
            foreach (Object o in c)
            {
                string vtype = o.GetType().ToString();
                if (String.Compare(vtype, "EASendMail.MailAddress") != 0)
                {
                    throw new InvalidCastException("Parameter is invalid class type, object type must be MailAddress.");
                }
            }

            base.InsertRange(index, c);
        }

        /// <summary>
        /// Uses the same all-or-nothing type check, then overwrites the items from index onward.
        /// </summary>
        public override void SetRange(int index, ICollection c)
        {
            foreach (Object o in c)
            {
                string vtype = o.GetType().ToString();
                if (String.Compare(vtype, "EASendMail.MailAddress") != 0)
                {
                    throw new InvalidCastException("Parameter is invalid class type, object type must be MailAddress.");
                }
            }

            base.SetRange(index, c);
        }

        /// <summary>
        /// Joins the items with a comma followed by MimeUtils.FoldingSeparator, with nothing after
        /// the last item. An empty collection gives an empty string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            int n = this.Count;
            for (i = 0; i < n; i++)
            {
                MailAddress addr = this[i] as MailAddress;

                sb.Append(addr.ToString());
                if (i < n - 1)
                {
                    sb.Append(",");
                    sb.Append(MimeUtils.FoldingSeparator);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins the items from startIndex up to but not including endIndex, with the same
        /// separator. Equal indexes give an empty string.
        /// </summary>
        public string ToString(int startIndex, int endIndex)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = startIndex; i < endIndex; i++)
            {
                MailAddress addr = this[i] as MailAddress;

                sb.Append(addr.ToString());
                if (i < endIndex - 1)
                {
                    sb.Append(",");
                    sb.Append(MimeUtils.FoldingSeparator);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Joins the items like ToString, but renders each address through its own ToEncodedString
        /// with the given header encoding and charset.
        /// </summary>
        public string ToEncodedString(HeaderEncodingType encodingType, String charset)
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            int n = this.Count;
            for (i = 0; i < n; i++)
            {
                MailAddress addr = this[i] as MailAddress;
                sb.Append(addr.ToEncodedString(encodingType, charset));
                if (i < n - 1)
                {
                    sb.Append(",");
                    sb.Append(MimeUtils.FoldingSeparator);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a new collection holding the result of Copy on each address, so removing from the
        /// copy does not change this collection's list.
        /// </summary>
        public AddressCollection Copy()
        {
            int i = 0;
            int n = this.Count;
            AddressCollection clt = new AddressCollection();
            for (i = 0; i < n; i++)
            {
                MailAddress addr = this[i] as MailAddress;
                clt.Add(addr.Copy());
            }
            return clt;
        }
    }

    /// <summary>
    /// MIME entity with a header list, optional child parts and two content buffers: the raw bytes
    /// and the transfer-encoded bytes. EncodedContent encodes the raw bytes on first read and
    /// caches them. UnencodeContent decodes the encoded bytes when the raw buffer is empty. Both
    /// the UnencodeContent setter and the decode step clear the encoded cache.
    /// </summary>
    public class MimePart
    {
        protected HeaderEncodingType m_headerEncoding;
        protected HeaderCollection m_headerCollection = new HeaderCollection();
        internal MimePartCollection ChildParts = new MimePartCollection();
        protected String m_charset = MimeUtils.GetDefaultCharset();
        protected bool m_isBodyText = true;
        protected String m_name = "";
        protected String m_cid = "";
        protected Byte[] m_unEncodedContent = new Byte[0];
        /// <summary>
        /// Null means not yet encoded; EncodedContent fills it on demand.
        /// </summary>
        protected internal Byte[] m_encodedContent;
        protected TransferEncodingType m_transferEncoding = TransferEncodingType.EncodingQuotedPrintable;
        protected String m_boundary = "";
        protected String m_reporttype = "";
        /// <summary>
        /// Chooses the micalg text that the Boundary setter writes when a signature child part is
        /// present.
        /// </summary>
        internal SignatureHashAlgorithmType SignatureHashAlgorithm;
        protected String m_source = "";

        public MimePart()
        {
            InitHeaders();
        }

        public virtual HeaderEncodingType HeaderEncoding
        {
            get
            {
                return m_headerEncoding;
            }

            set
            {
                m_headerEncoding = value;
            }
        }


        public virtual String Name
        {
            get
            {
                return m_name;
            }

            set
            {
                m_name = value;
            }
        }

        public virtual String ReportType
        {
            get
            {
                return m_reporttype;
            }

            set
            {
                m_reporttype = value;
            }
        }

        public virtual String ContentID
        {
            get
            {
                return m_cid;
            }
            set
            {
                m_cid = value;
            }
        }


        /// <summary>
        /// Setting the boundary also rewrites Content-Type from the child parts, and with no
        /// children only the field changes. The first child that settles the type decides it: a
        /// pkcs7 signature gives multipart/signed, and a Content-ID gives multipart/related. A
        /// text/plain or text/html body followed by a suitable alternative gives
        /// multipart/alternative; otherwise the type is mixed, or report when ReportType is set.
        /// Example: children text/plain, then text/html body text, give multipart/alternative with
        /// boundary="b".
        /// </summary>
        public String Boundary
        {
            get
            {
                return m_boundary;
            }
            set
            {
                if (value == null)
                {
                    throw new NullReferenceException();
                }

                m_boundary = value;

                String ctype = "multipart/mixed";

                // ReportType is trimmed and stored back, so a whitespace-only value counts as
                // unset.
                m_reporttype = m_reporttype.Trim();

                if (m_reporttype.Length > 0)
                {
                    ctype = String.Format("multipart/report;\r\n\treport-type={0}", m_reporttype);
                }
                int i = 0;

                int n = MimeParts.Count;
                if (n == 0)
                    return;

                // Maps the hash setting to micalg text. SHA1 and any unlisted value give "SHA1";
                // the other cases give a dotted identifier or the MD5 constant from CryptoInterop.
                String hashstr = "SHA1";
                switch (SignatureHashAlgorithm)
                {
                    case SignatureHashAlgorithmType.SHA256:
                        hashstr = "2.16.840.1.101.3.4.2.1";
                        break;
                    case SignatureHashAlgorithmType.SHA384:
                        hashstr = "2.16.840.1.101.3.4.2.2";
                        break;
                    case SignatureHashAlgorithmType.SHA512:
                        hashstr = "2.16.840.1.101.3.4.2.3";
                        break;
                    case SignatureHashAlgorithmType.MD5:
                        hashstr = CryptoInterop.Md5Oid;
                        break;
                    default:
                        hashstr = "SHA1";
                        break;
                }

                // Scans the children in order and stops at the first one that settles the type.
                // Content-Type is lowercased, so the substring tests ignore case.
                for (i = 0; i < n; i++)
                {
                    MimePart mpart = MimeParts[i] as MimePart;
                    String sts = mpart.Headers.GetValueOfKey("Content-Type").ToLower();
                    if (sts.IndexOf("application/x-pkcs7-signature") != -1)
                    {
                        ctype = String.Format("multipart/signed;\r\n\tprotocol=\"application/x-pkcs7-signature\";\r\n\tmicalg={0}", hashstr);
                        break;
                    }
                    else if (sts.IndexOf("application/pkcs7-signature") != -1)
                    {
                        ctype = String.Format("multipart/signed;\r\n\tprotocol=\"application/pkcs7-signature\";\r\n\tmicalg={0}", hashstr);
                        break;
                    }
                    else if (mpart.Headers.GetValueOfKey("Content-ID").Trim().Length > 0)
                    {
                        ctype = "multipart/related";
                        break;
                    }
                    else
                    {
                        String cdisposition = mpart.Headers.GetValueOfKey("Content-Disposition");
                        String sdispValue = "";
                        MimeUtils.GetMainHeaderValue((ByteCursor)cdisposition, ref sdispValue);
                        // An attachment ends the scan. At that point no earlier rule has matched,
                        // so the default mixed or report type is kept.
                        if (String.Compare(sdispValue, "attachment", true) == 0)
                        {
                            break;
                        }
                        else if (sts.IndexOf("text/plain") != -1)
                        {
                            // A plain-text part makes the type alternative if any later part is
                            // HTML marked as body text or is text/calendar. Attachments in between
                            // do not stop this search.
                            if (i < n - 1)
                            {
                                int j = i + 1;
                                for (j = i + 1; j < n; j++)
                                {
                                    MimePart mpart1 = MimeParts[j] as MimePart;
                                    string ns = mpart1.Headers.GetValueOfKey("Content-Type").ToLower();
                                    if ((ns.IndexOf("text/html") != -1 && mpart1.IsBodyText) || ns.IndexOf("text/calendar") != -1)
                                    {
                                        ctype = "multipart/alternative";
                                        break;
                                    }
                                }
                            }
                        }
                        else if (sts.IndexOf("text/html") != -1)
                        {
                            // An HTML part makes the type alternative only if a text/calendar part
                            // follows before the next attachment.
                            if (i < n - 1)
                            {
                                int j = i + 1;
                                for (j = i + 1; j < n; j++)
                                {
                                    MimePart mpart1 = MimeParts[j] as MimePart;
                                    String cdisposition1 = mpart1.Headers.GetValueOfKey("Content-Disposition");
                                    String sdispValue1 = "";
                                    MimeUtils.GetMainHeaderValue((ByteCursor)cdisposition1, ref sdispValue1);
                                    if (String.Compare(sdispValue1, "attachment", true) == 0)
                                    {
                                        break;
                                    }
                                    string ns = mpart1.Headers.GetValueOfKey("Content-Type").ToLower();
                                    if (ns.IndexOf("text/calendar") != -1)
                                    {
                                        ctype = "multipart/alternative";
                                        break;
                                    }
                                }
                            }
                        }

                        // Once alternative is chosen, the outer scan stops; otherwise it moves on
                        // to the next child.
                        if (String.Compare(ctype, "multipart/alternative", true) == 0)
                            break;
                    }
                }

                // The header value is the chosen type, a folding separator and the quoted
                // boundary, e.g. multipart/mixed; boundary="abc".
                String v = String.Format("{0};{1}boundary=\"{2}\"", ctype, MimeUtils.FoldingSeparator, m_boundary);

                Headers.ReplaceHeader(new HeaderItem("Content-Type", v));
            }
        }

        public String Source
        {
            get
            {
                return m_source;
            }
        }

        /// <summary>
        /// Returns the raw content. It decodes only when the raw buffer is null or empty and an
        /// encoded buffer exists. The Content-Transfer-Encoding header, matched by case-insensitive
        /// prefix, picks the decoder and also resets TransferEncoding to match. The encoded cache
        /// is then dropped, so a later EncodedContent read re-encodes from the decoded bytes.
        /// </summary>
        public Byte[] UnencodeContent
        {
            get
            {
                bool bDecode = false;

                if (m_unEncodedContent == null)
                {
                    if (m_encodedContent != null)
                    {
                        bDecode = true;
                    }
                }
                else if (m_unEncodedContent.Length == 0 && m_encodedContent != null)
                {
                    bDecode = true;
                }

                if (bDecode)
                {
                    String ce = Headers.GetValueOfKey("Content-Transfer-Encoding").Trim();
                    if (String.Compare(ce, 0, "base64", 0, "base64".Length, true) == 0)
                    {
                        m_transferEncoding = TransferEncodingType.EncodingBase64;
                        Byte[] cdata = null;
                        // The first call's return value sizes the array, and the second call
                        // decodes into that array.
                        int n = MimeUtils.DecodeBase64(m_encodedContent, ref cdata);
                        cdata = new Byte[n];
                        MimeUtils.DecodeBase64(m_encodedContent, ref cdata);
                        m_unEncodedContent = cdata;

                    }
                    else if (String.Compare(ce, 0, "quoted-printable", 0, "quoted-printable".Length, true) == 0)
                    {
                        m_transferEncoding = TransferEncodingType.EncodingQuotedPrintable;
                        Byte[] cdata = null;
                        int n = MimeUtils.DecodeQuotedPrintable(m_encodedContent, ref cdata);
                        cdata = new Byte[n];
                        MimeUtils.DecodeQuotedPrintable(m_encodedContent, ref cdata);
                        m_unEncodedContent = cdata;
                    }
                    else if (String.Compare(ce, 0, "7bit", 0, "7bit".Length, true) == 0)
                    {
                        // For 7bit, and in the else branch for any other or empty header value,
                        // the bytes are kept unchanged as raw content; only the recorded encoding
                        // differs.
                        m_transferEncoding = TransferEncodingType.Encoding7bit;
                        m_unEncodedContent = m_encodedContent;
                    }
                    else
                    {
                        m_transferEncoding = TransferEncodingType.Encoding8bit;
                        m_unEncodedContent = m_encodedContent;
                    }

                    m_encodedContent = null;
                }

                return m_unEncodedContent;
            }

            set
            {
                // The encoded cache is cleared before the null check, so a null value still
                // discards it before the exception is thrown.
                m_encodedContent = null;

                if (value == null)
                {
                    throw new NullReferenceException();
                }

                // Stores a private copy, so later changes to the caller's array do not reach this
                // part.
                m_unEncodedContent = new Byte[value.Length];
                Buffer.BlockCopy(value, 0, m_unEncodedContent, 0, value.Length);

            }
        }

        /// <summary>
        /// Reading this can trigger encoding, since it goes through EncodedContent.
        /// </summary>
        public virtual int EncodedLength
        {
            get
            {
                return EncodedContent.Length;
            }
        }


        /// <summary>
        /// With bOverwrite false, FileMode.CreateNew makes the call fail if the file already
        /// exists; with true, an existing file is truncated. It writes the decoded content,
        /// decoding first if only encoded bytes are held.
        /// </summary>
        public virtual void SaveAs(String fileName, bool bOverwrite)
        {
            FileStream fs = null;
            if (bOverwrite)
            {
                fs = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            }
            else
            {
                fs = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write);
            }

            using (fs)
            {
                Byte[] data = UnencodeContent;
                fs.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Encodes the raw bytes according to TransferEncoding and caches the result until a
        /// raw-content write or a decode clears it. For 7bit and 8bit, it turns the bytes into text
        /// with the part's charset, wraps lines at MimeUtils.LineLength and converts back with the
        /// same charset. Quoted-printable and base64 produce line-wrapped output.
        /// </summary>
        public virtual Byte[] EncodedContent
        {
            get
            {
                if (m_encodedContent != null)
                {
                    return m_encodedContent;
                }

                Encoding encoder = Encoding.GetEncoding(m_charset);
                StringBuilder sb = new StringBuilder();

                string s = "";
                switch (TransferEncoding)
                {
                    case TransferEncodingType.Encoding7bit:
                        s = encoder.GetString(m_unEncodedContent, 0, m_unEncodedContent.Length);
                        sb.Append(MimeUtils.WrapText(s, MimeUtils.LineLength, MimeUtils.NewLine));
                        break;
                    case TransferEncodingType.EncodingQuotedPrintable:
                        sb.Append(MimeUtils.EncodeQuotedPrintable(m_unEncodedContent, MimeUtils.LineLength, MimeUtils.NewLine, QuotedPrintableEncodingType.EncodingText));
                        break;
                    case TransferEncodingType.Encoding8bit:
                        s = encoder.GetString(m_unEncodedContent, 0, m_unEncodedContent.Length);
                        sb.Append(MimeUtils.WrapText(s, MimeUtils.LineLength, MimeUtils.NewLine));
                        break;
                    case TransferEncodingType.Encoding8bitNoWrap:
                        // Unwrapped 8-bit hands back the raw array itself as the encoded buffer,
                        // without copying it.
                        m_encodedContent = m_unEncodedContent;
                        return m_encodedContent;
                    default:
                        break;
                }


                // Base64 matches no switch case and is encoded here directly from the bytes. Every
                // other value uses GetBytes on the text built above.
                if (TransferEncoding == TransferEncodingType.EncodingBase64)
                {
                    m_encodedContent = MimeUtils.EncodeBase64(m_unEncodedContent, MimeUtils.LineLength, MimeUtils.NewLine);
                    return m_encodedContent;
                }
                else
                {
                    m_encodedContent = encoder.GetBytes(sb.ToString());
                }

                return m_encodedContent;
            }
        }

        public virtual bool IsBodyText
        {
            get
            {
                return m_isBodyText;
            }

            set
            {
                m_isBodyText = value;
            }
        }

        public virtual TransferEncodingType TransferEncoding
        {
            get
            {
                return m_transferEncoding;
            }

            // With child parts, the old header is removed first. The header is then set to the
            // encoding's name, and the field is updated.
            set
            {
                if (MimeParts.Count > 0)
                {
                    Headers.RemoveKey("Content-Transfer-Encoding");
                }

                String val = MimeUtils.GetTransferEncodingName(value);
                Headers.ReplaceHeader(new HeaderItem("Content-Transfer-Encoding", val));
                m_transferEncoding = value;
            }
        }

        public String Charset
        {
            get
            {
                return m_charset;
            }

            // Encoding.GetEncoding throws for a name the platform does not know, so an invalid
            // charset is rejected before the field changes. Valid names are stored in lowercase.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Charset");
                }
                //check valid of charset
                System.Text.Encoding encoder = System.Text.Encoding.GetEncoding(value);
                m_charset = value.ToLower();
            }
        }

        /// <summary>
        /// Runs from the constructor before any other header is added, so these five keys, with
        /// empty values, come first in the list in this order.
        /// </summary>
        protected void InitHeaders()
        {
            HeaderItem header = null;
            header = new HeaderItem("Content-Type", "");
            Headers.Add(header);

            header = new HeaderItem("Content-Transfer-Encoding", "");
            Headers.Add(header);

            header = new HeaderItem("Content-Disposition", "");
            Headers.Add(header);

            header = new HeaderItem("Content-ID", "");
            Headers.Add(header);

            header = new HeaderItem("Content-Location", "");
            Headers.Add(header);

            return;
        }

        public HeaderCollection Headers
        {
            get
            {
                return m_headerCollection;
            }
        }

        public MimePartCollection MimeParts
        {
            get
            {
                return ChildParts;
            }
        }

    }

    /// <summary>
    /// Part for file content. It defaults to base64, allows only base64, quoted-printable or
    /// unwrapped 8-bit, and takes its name and content headers from the file or URL it is loaded
    /// from.
    /// </summary>
    public sealed class Attachment : MimePart
    {
        /// <summary>
        /// Set to false while file or byte content is being loaded and to true once it is stored; a
        /// URL load leaves it false.
        /// </summary>
        private bool m_bInMemory;
        private string m_strPath = "";

        /// <summary>
        /// The base constructor has already added an empty Content-Transfer-Encoding header, which
        /// is replaced here to match the base64 default.
        /// </summary>
        public Attachment()
        {
            m_transferEncoding = TransferEncodingType.EncodingBase64;
            Headers.ReplaceHeader(new HeaderItem("Content-Transfer-Encoding", "base64"));
        }

        /// <summary>
        /// Any value other than unwrapped 8-bit or quoted-printable becomes base64, and unwrapped
        /// 8-bit writes an empty header value. The encoded cache is cleared only when raw content
        /// exists, so with empty raw content a cached encoding survives.
        /// </summary>
        public override TransferEncodingType TransferEncoding
        {
            get
            {
                return base.TransferEncoding;
            }
            set
            {
                if (value == TransferEncodingType.Encoding8bitNoWrap)
                {
                    m_transferEncoding = TransferEncodingType.Encoding8bitNoWrap;
                    Headers.ReplaceHeader("Content-Transfer-Encoding", "");
                }
                else if (value == TransferEncodingType.EncodingQuotedPrintable)
                {
                    m_transferEncoding = TransferEncodingType.EncodingQuotedPrintable;
                    Headers.ReplaceHeader(new HeaderItem("Content-Transfer-Encoding", "quoted-printable"));
                }
                else
                {
                    m_transferEncoding = TransferEncodingType.EncodingBase64;
                    Headers.ReplaceHeader(new HeaderItem("Content-Transfer-Encoding", "base64"));
                }

                if (m_unEncodedContent != null && m_unEncodedContent.Length > 0)
                {
                    m_encodedContent = null;
                }
            }
        }

        /// <summary>
        /// Derives the name lazily when none is set: Content-Disposition filename first, then
        /// Content-Type name, then the Content-Location value. It decodes encoded words, keeps the
        /// part after the last slash or backslash, trims it and turns characters not allowed in
        /// file names into '_'. The result is stored, so it is derived once unless it comes out
        /// empty. Example: "dir\\re:port?.pdf" becomes "re_port_.pdf".
        /// </summary>
        public override String Name
        {
            get
            {
                if (m_name.Length == 0)
                {
                    int index = 0;

                    index = m_headerCollection.SearchKey("Content-Disposition");

                    if (index != -1)
                    {
                        HeaderItem cd = m_headerCollection[index] as HeaderItem;
                        m_name = cd.SubValue("filename");
                    }

                    if (m_name.Length <= 0)
                    {
                        index = m_headerCollection.SearchKey("Content-Type");

                        if (index != -1)
                        {
                            HeaderItem cd = m_headerCollection[index] as HeaderItem;
                            m_name = cd.SubValue("name");
                        }

                        if (m_name.Length <= 0)
                        {
                            index = m_headerCollection.SearchKey("Content-Location");

                            if (index != -1)
                            {
                                HeaderItem cd = m_headerCollection[index] as HeaderItem;
                                m_name = cd.SubValue(null);
                            }
                        }
                    }

                    if (m_name.Length > 0)
                    {
                        String charset = "";
                        m_name = MimeUtils.DecodeEncodedWords((ByteCursor)m_name, Charset, ref charset);
                        int slash = m_name.LastIndexOfAny("/\\".ToCharArray());
                        if (slash != -1)
                        {
                            m_name = m_name.Substring(slash + 1);
                        }
                    }

                    m_name = m_name.Trim(" \t\r\n".ToCharArray());

                    int position = 0;

                    // Replace swaps every occurrence of the found character, so each pass removes
                    // one distinct character, and the loop ends when none remain.
                    while ((position = m_name.IndexOfAny(":<>?*|\\/\"".ToCharArray())) != -1)
                    {
                        m_name = m_name.Replace(m_name[position], '_');
                    }
                }
                return m_name;
            }

            // Keeps only the part after the last slash or backslash, trimmed, so "C:\\docs\\a.pdf"
            // becomes "a.pdf". Content-Type is derived from that name and always rewritten.
            // Content-Disposition becomes attachment only when no Content-ID is set, so an inline
            // part stays inline.
            set
            {
                if (value == null)
                {
                    throw new NullReferenceException();
                }

                char[] separators = { '\\', '/' };

                int index = value.LastIndexOfAny(separators);

                if (index == -1)
                {
                    m_name = value.Trim();
                }
                else
                {
                    m_name = value.Substring(index + 1).Trim();
                }

                String strContent = MimeUtils.GetContentType(m_name);

                // The header form of the name is encoded with the current Charset and
                // HeaderEncoding, so those must be set before the name for them to apply.
                String strName = MimeUtils.EncodeHeader(m_name, Charset, m_headerEncoding);

                String typeValue = String.Format("{0};{1}name=\"{2}\"", strContent, MimeUtils.FoldingSeparator, strName);

                String strDisp = String.Format("{0};{1}filename=\"{2}\"", "attachment", MimeUtils.FoldingSeparator, strName);

                Headers.ReplaceHeader(new HeaderItem("Content-Type", typeValue));

                if (Headers.GetValueOfKey("Content-ID").Length == 0)
                    Headers.ReplaceHeader(new HeaderItem("Content-Disposition", strDisp));
            }
        }

        public String Path
        {
            get
            {
                return m_strPath;
            }
        }

        /// <summary>
        /// An empty id is ignored and leaves the headers unchanged. Otherwise the id is written in
        /// angle brackets, and Content-Disposition is replaced with plain inline, which drops any
        /// attachment filename parameter.
        /// </summary>
        public override String ContentID
        {
            get
            {
                return m_cid;
            }
            set
            {
                if (value == null)
                {
                    throw new NullReferenceException();

                }
                if (value.Length == 0)
                {
                    return;
                }
                String strCID = String.Format("<{0}>", value);
                Headers.ReplaceHeader(new HeaderItem("Content-ID", strCID));

                Headers.ReplaceHeader("Content-Disposition", "inline");

                m_cid = value;
            }
        }

        /// <summary>
        /// On a cache miss, reading EncodedContent fills m_encodedContent, which is then measured.
        /// </summary>
        public override int EncodedLength
        {
            get
            {
                if (m_encodedContent != null)
                {
                    return m_encodedContent.Length;
                }

                Byte[] bData = EncodedContent;

                return m_encodedContent.Length;
            }
        }

        /// <summary>
        /// Follows the same cache rule as the base, but produces only quoted-printable, unwrapped
        /// 8-bit or base64. 7bit or 8bit is switched to base64 through the property, which also
        /// rewrites the header.
        /// </summary>
        public override Byte[] EncodedContent
        {
            get
            {
                if (m_encodedContent != null)
                {
                    return m_encodedContent;
                }

                Encoding encoder = Encoding.GetEncoding(m_charset);
                StringBuilder sb = new StringBuilder();

                switch (TransferEncoding)
                {
                    case TransferEncodingType.EncodingQuotedPrintable:
                        sb.Append(MimeUtils.EncodeQuotedPrintable(m_unEncodedContent, MimeUtils.LineLength, MimeUtils.NewLine, QuotedPrintableEncodingType.EncodingText));
                        break;
                    case TransferEncodingType.Encoding8bitNoWrap:
                        m_encodedContent = m_unEncodedContent;
                        return m_encodedContent;
                    case TransferEncodingType.EncodingBase64:
                        break;
                    default:
                        TransferEncoding = TransferEncodingType.EncodingBase64;
                        break;
                }


                if (TransferEncoding == TransferEncodingType.EncodingBase64)
                {
                    m_encodedContent = MimeUtils.EncodeBase64(m_unEncodedContent, MimeUtils.LineLength, MimeUtils.NewLine);
                    return m_encodedContent;
                }
                else
                {
                    m_encodedContent = encoder.GetBytes(sb.ToString());
                }

                return m_encodedContent;
            }
        }

        /// <summary>
        /// Returns the headers, a blank line, then the encoded bytes read as ASCII; the second
        /// EncodedContent read hits the cache.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Headers.ToString());
            sb.Append(MimeUtils.NewLine);
            sb.Append(Encoding.ASCII.GetString(EncodedContent, 0, EncodedContent.Length));
            return sb.ToString();
        }

        /// <summary>
        /// An http or https URL, matched case-insensitively, is downloaded instead of read from
        /// disk. A file is opened with FileShare.ReadWrite so it can be read while another handle
        /// has it open for writing, and it is read whole into the raw buffer. Name is then set from
        /// the path, which rewrites Content-Type and, without a Content-ID, Content-Disposition.
        /// </summary>
        public void Load(string fileName)
        {
            m_encodedContent = null;

            String http = "http";
            if (System.Text.RegularExpressions.Regex.IsMatch(fileName, "^" + http + "s?://", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                LoadFromURI(fileName);
                m_source = fileName;
                return;
            }

            m_bInMemory = false;

            using System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);

            // The encoded cache was cleared at the top, so the next EncodedContent read encodes
            // this file's bytes.
            m_unEncodedContent = new Byte[fs.Length];

            fs.Read(m_unEncodedContent, 0, (int)fs.Length);

            fs.Close();

            m_bInMemory = true;

            this.Name = fileName;

            m_strPath = fileName;
            m_source = fileName;
        }

        /// <summary>
        /// Uses a copy of the supplied bytes as the content, with fileName used only for Name, Path
        /// and Source; nothing is read from disk.
        /// </summary>
        public void Load(string fileName, byte[] content)
        {
            m_encodedContent = null;

            m_bInMemory = false;

            m_unEncodedContent = new Byte[content.Length];

            Buffer.BlockCopy(content, 0, m_unEncodedContent, 0, content.Length);

            m_bInMemory = true;

            this.Name = fileName;

            m_strPath = fileName;
            m_source = fileName;

        }

        private void LoadFromURI(string szUri)
        {
            m_bInMemory = false;

            System.Net.WebClient wc = new System.Net.WebClient();

            m_unEncodedContent = wc.DownloadData(szUri);
            m_encodedContent = null;
            wc.Dispose();

            this.Name = szUri;
            m_strPath = szUri;
        }

        /// <summary>
        /// Always reports false, so an Attachment never counts as HTML body text in the Boundary
        /// setter's alternative test. The setter still stores the value in the base field.
        /// </summary>
        public override bool IsBodyText
        {
            get
            {
                return false;
            }

            set
            {
                base.IsBodyText = value;
            }
        }
    }

    /// <summary>
    /// Sends an array of mails on several threads. Workers take indexes from a shared counter under
    /// a lock, so each mail is sent at most once. Each mail is paired with the server at the same
    /// index, or with the last server once the server array runs out.
    /// </summary>
    internal sealed class BatchSender
    {
        public BatchSender(int maxThreads, SmtpServer[] servers, SmtpMail[] mails)
        {
            m_maxThread = maxThreads;
            m_servers = servers;
            m_mails = mails;
        }

        /// <summary>
        /// Raised after each send attempt on the worker thread, with a null exception on success.
        /// Setting cancel stops all workers from claiming more mails, but sends already in progress
        /// on other workers still finish.
        /// </summary>
        public delegate void OnBatchSendMailEventHandler(Object sender, SmtpServer server, SmtpMail mail, System.Exception ep, ref bool cancel);

        public event OnBatchSendMailEventHandler OnBatchSendMail;

        /// <summary>
        /// Optional endpoint copied into each new SmtpClient's BindEndPoint before sending;
        /// LocalEndPoint6 fills BindEndPoint6 the same way.
        /// </summary>
        public System.Net.EndPoint LocalEndPoint;

        public System.Net.EndPoint LocalEndPoint6;

        private int m_maxThread = 1;

        private SmtpServer[] m_servers;

        private SmtpMail[] m_mails;

        /// <summary>
        /// Next mail index to hand out; it is read and advanced only inside lock(this).
        /// </summary>
        private int m_index;

        /// <summary>
        /// Checked by every worker at the top of each loop and set from a handler's cancel flag.
        /// </summary>
        private bool m_cancel;

        /// <summary>
        /// Starts maxThreads foreground threads and returns at once without waiting. Because they
        /// are not background threads, the process stays alive until they finish. With maxThreads
        /// of zero or less, no mail is sent.
        /// </summary>
        public void Send()
        {
            m_cancel = false;
            for (int i = 0; i < m_maxThread; i++)
            {
                System.Threading.Thread thread = new System.Threading.Thread(batchSendMails);
                thread.IsBackground = false;
                thread.Start();
            }
        }

        private void batchSendMails()
        {

            for (; ; )
            {
                if (m_cancel)
                    return;

                SmtpMail mail = null;

                SmtpServer server = null;

                int index = 0;

                lock (this)
                {

                    // The claim is made under the lock, so no two workers get the same index. When
                    // every index has been claimed, the worker exits.
                    if (m_index >= m_mails.Length)
                    {
                        break;
                    }
                    index = m_index;
                    m_index++;

                }

                mail = m_mails[index];
                // A null slot is skipped, but its index is still used up.
                if (mail == null)
                {
                    continue;
                }

                // Example: with 3 servers and 5 mails, mails 0 to 2 use servers 0 to 2, and mails
                // 3 and 4 use server 2. A null or empty server array leaves server null.
                if (m_servers != null)
                {
                    if (index < m_servers.Length)
                    {
                        server = m_servers[index];
                    }
                    else if (m_servers.Length > 0)
                    {
                        server = m_servers[m_servers.Length - 1];
                    }
                }


                // A new client is created for each mail, so workers share no client object.
                SmtpClient client = new SmtpClient();
                if (LocalEndPoint != null)
                {
                    client.BindEndPoint = LocalEndPoint;
                }

                if (LocalEndPoint6 != null)
                {
                    client.BindEndPoint6 = LocalEndPoint6;
                }

                try
                {
                    client.SendMail(server, mail);
                    if (OnBatchSendMail != null)
                    {
                        bool cancel = false;
                        OnBatchSendMail(client, server, mail, null, ref cancel);
                        if (cancel)
                        {
                            m_cancel = cancel;
                            return;
                        }
                    }
                }
                catch (System.Exception ep)
                {
                    // Failures are passed to the handler and do not stop the worker. Without a
                    // handler they are swallowed, and the next mail is taken.
                    if (OnBatchSendMail != null)
                    {
                        bool cancel = false;
                        OnBatchSendMail(client, server, mail, ep, ref cancel);
                        if (cancel)
                        {
                            m_cancel = cancel;
                            return;
                        }
                    }
                }
            }

        }
    }
}

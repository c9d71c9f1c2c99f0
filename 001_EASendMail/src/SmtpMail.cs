using System;
using System.Globalization;
using System.Text;

namespace EASendMail
{
    /// <summary>
    /// A mail message: its headers, envelope and content
    /// </summary>
    public sealed class SmtpMail : MimePart
    {
        private MailAddress m_from = new MailAddress("");
        private MailAddress m_returnPath = new MailAddress("");
        private AddressCollection m_recipients = new AddressCollection();
        private DeliveryNotificationOptions m_deliveryNotification = DeliveryNotificationOptions.None;
        private bool m_ignoreDeliveryNotificationError = false;
        private static int s_index = 0;

        public SmtpMail(string licenseCode)
        {
            if (!MimeUtils.CheckLicense(licenseCode, "", true))
            {
                MimeUtils.CheckEvaluationExpired(licenseCode, typeof(SmtpMail));
            }
        }

        public MailAddress From
        {
            get
            {
                return m_from;
            }
            set
            {
                m_from = value;
            }
        }

        public MailAddress ReturnPath
        {
            get
            {
                return m_returnPath;
            }
            set
            {
                m_returnPath = value;
            }
        }

        /// <summary>
        /// Envelope recipients
        /// </summary>
        public AddressCollection Recipients
        {
            get
            {
                return m_recipients;
            }
            set
            {
                m_recipients = value;
            }
        }

        public DeliveryNotificationOptions DeliveryNotification
        {
            get
            {
                return m_deliveryNotification;
            }
            set
            {
                m_deliveryNotification = value;
            }
        }

        public bool IgnoreDeliveryNotificationError
        {
            get
            {
                return m_ignoreDeliveryNotificationError;
            }
            set
            {
                m_ignoreDeliveryNotificationError = value;
            }
        }

        /// <summary>
        /// The whole RFC 5322 message
        /// </summary>
        public byte[] GetEncodedContent(ServerProtocol protocol)
        {
            string hostName = MimeUtils.GetLocalHostName();

            HeaderCollection headers = new HeaderCollection();
            if (m_from.Address.Length > 0)
            {
                headers.Add("From", m_from.ToEncodedString(HeaderEncoding, Charset));
            }

            for (int i = 0; i < Headers.Count; i++)
            {
                HeaderItem item = Headers[i] as HeaderItem;
                string key = item.HeaderKey.ToLower();
                // From is rebuilt from m_from, and content headers come from encoding the body.
                // X-DK-File is an instruction for this method, not a header to send. Bcc is
                // dropped for SMTP so other recipients don't see it.
                if (key == "from" || key.StartsWith("content-") || key == "x-dk-file" || (key == "bcc" && protocol == ServerProtocol.SMTP))
                {
                    continue;
                }

                if (key == "subject")
                {
                    headers.Add("Subject", MimeUtils.EncodeHeader(item.HeaderValue, Charset, HeaderEncoding));
                    continue;
                }

                if (key == "to" || key == "cc" || key == "reply-to")
                {
                    headers.Add(item.HeaderKey, new AddressCollection(item.HeaderValue).ToEncodedString(HeaderEncoding, Charset));
                    continue;
                }
                headers.Add(item.Copy());
            }

            DateTime now = DateTime.Now;
            if (Headers.SearchKey("Date") == -1)
            {
                TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(now);
                // A TimeSpan custom format has no sign, so the sign is written apart and "hhmm"
                // gives the magnitude: an offset of -5:30 becomes "-0530". Invariant culture keeps
                // day and month names in English.
                headers.Add("Date", string.Format("{0} {1}{2:hhmm}", now.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                    offset < TimeSpan.Zero ? "-" : "+", offset));
            }

            if (Headers.SearchKey("Message-ID") == -1)
            {
                // Ticks / 10000 is milliseconds. The shared counter is kept to 0..4095.
                headers.Add("Message-ID", MimeUtils.GenerateMessageId(hostName, MailStyle.EnvelopeOnly, now.Ticks / 10000, s_index++ % 4096));
            }

            if (Headers.SearchKey("MIME-Version") == -1)
            {
                headers.Add("MIME-Version", "1.0");
            }

            // The content is signed first and then encrypted, so the signature is inside the
            // envelope.
            byte[] content = EncodePart(this, hostName);
            if (m_from.Certificate.HasCertificate)
            {
                content = Sign(content, hostName);
            }

            bool encrypt = m_recipients.Count > 0;
            IntPtr[] certificates = new IntPtr[m_recipients.Count];
            for (int i = 0; i < m_recipients.Count; i++)
            {
                Certificate certificate = (m_recipients[i] as MailAddress).Certificate;
                // Encryption happens only when every recipient has a certificate; a mail with no
                // recipients isn't encrypted. The handles keep the recipients' order.
                encrypt = encrypt && certificate.HasCertificate;
                certificates[i] = certificate.Handle;
            }

            if (encrypt)
            {
                content = SmimePart("application/pkcs7-mime; smime-type=enveloped-data", "smime.p7m",
                    CryptoInterop.EncryptMessage(certificates, content, EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128), hostName);
            }

            ByteBuffer output = new ByteBuffer(content.Length + 2048);
            output.Append(headers.ToString());
            output.Append(content);
            byte[] message = output.ToArray();

            string dkFile = Headers.GetValueOfKey("X-DK-File");
            if (dkFile.Length > 0)
            {
                message = DomainKeySign(message, SignatureSettings.Parse(MimeUtils.ReadFile(dkFile, System.Text.Encoding.Default)));
            }
            return message;
        }

        /// <summary>
        /// multipart/signed: the content part as sent and its detached signature
        /// </summary>
        private byte[] Sign(byte[] content, string hostName)
        {
            // The line break that ends the content belongs to the boundary delimiter that follows.
            // It is left out of what is signed, so a verifier hashes the same bytes. With a
            // two-byte NewLine, a 1000-byte part signs its first 998 bytes.
            byte[] signedData = new byte[content.Length - MimeUtils.NewLine.Length];
            Buffer.BlockCopy(content, 0, signedData, 0, signedData.Length);
            string signatureType = "application/pkcs7-signature";
            byte[] signature = SmimePart(signatureType, "smime.p7s", CryptoInterop.CreateSignature(m_from.Certificate.Handle,
                m_from.Certificate.IssuerCertificates, signedData, "", true, true, SignatureHashAlgorithm), hostName);

            MimePart signed = new MimePart();
            signed.SignatureHashAlgorithm = SignatureHashAlgorithm;
            signed.MimeParts.Add(TypedPart(Headers.GetValueOfKey("Content-Type")));
            signed.MimeParts.Add(TypedPart(signatureType));
            signed.Boundary = MimeUtils.GenerateBoundary(hostName, MailStyle.EnvelopeOnly, s_index++);

            ByteBuffer output = new ByteBuffer(content.Length + signature.Length + 512);
            output.Append(string.Format("Content-Type: {0}{1}{1}", signed.Headers.GetValueOfKey("Content-Type"), MimeUtils.NewLine));
            output.Append(string.Format("--{0}{1}", signed.Boundary, MimeUtils.NewLine));
            output.Append(content);
            output.Append(string.Format("--{0}{1}", signed.Boundary, MimeUtils.NewLine));
            output.Append(signature);
            output.Append(string.Format("--{0}--{1}", signed.Boundary, MimeUtils.NewLine));
            return output.ToArray();
        }

        private static MimePart TypedPart(string contentType)
        {
            MimePart part = new MimePart();
            part.Headers.ReplaceHeader("Content-Type", contentType);
            return part;
        }

        private static byte[] SmimePart(string contentType, string name, byte[] data, string hostName)
        {
            MimePart part = TypedPart(string.Format("{0};{1}name=\"{2}\"", contentType, MimeUtils.FoldingSeparator, name));
            part.Headers.ReplaceHeader("Content-Disposition", string.Format("attachment;{0}filename=\"{1}\"", MimeUtils.FoldingSeparator, name));
            part.TransferEncoding = TransferEncodingType.EncodingBase64;
            part.UnencodeContent = data;
            return EncodePart(part, hostName);
        }

        /// <summary>
        /// Adds the DomainKey-Signature and DKIM-Signature headers that the settings ask for
        /// </summary>
        private static byte[] DomainKeySign(byte[] message, SignatureSettings settings)
        {
            int split = 0;
            // The header ends at the first blank line. The header array includes that CRLF CRLF
            // and the body is everything after it.
            while (split < message.Length - 3 && !(message[split] == '\r' && message[split + 1] == '\n' && message[split + 2] == '\r' && message[split + 3] == '\n'))
            {
                split++;
            }
            byte[] header = new byte[split + 4];
            Buffer.BlockCopy(message, 0, header, 0, header.Length);
            byte[] body = new byte[message.Length - header.Length];
            Buffer.BlockCopy(message, header.Length, body, 0, body.Length);
            // Without a list, From, To, Subject and Date are signed.
            string[] names = (settings.SignedHeaders.Length > 0 ? settings.SignedHeaders : "From:To:Subject:Date").Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            string signatures = "";

            if (settings.DomainKeyEnabled)
            {
                string method = string.Compare(settings.CanonicalizationMethod, "simple", true) == 0 ? "simple" : "nofws";
                string signedHeaders = "";
                ByteBuffer data = SignatureHelper.ExtractHeaderValues((ByteCursor)header, method, names, ref signedHeaders);
                data.Append(MimeUtils.NewLine);
                data.Append(SignatureHelper.CanonicalizeBody(body, method));
                string value = string.Format("a=rsa-sha1; c={0}; d={1}; s={2}; q=dns; h={3}; b=", method, settings.DomainKeyDomain,
                    settings.DomainKeySelector, signedHeaders.TrimEnd(':'));
                signatures += string.Format("DomainKey-Signature: {0}{1}{2}", value,
                    SignHeaders(data, settings.DomainKeyPfxPath, settings.DomainKeyPfxPassword, settings, 0x8004), MimeUtils.NewLine);
            }

            if (settings.DkimEnabled)
            {
                string method = string.Compare(settings.CanonicalizationMethod, "simple", true) == 0 ? "simple" : "relaxed";
                int hashedLength = 0;
                // A length of -1 hashes the whole body. Otherwise hashedLength reports what was
                // hashed, for the l= tag.
                string bodyHash = SignatureHelper.ComputeBodyHash(body, settings.SignPartial ? settings.SignLength : -1, method, 0x800C, ref hashedLength);
                string signedHeaders = "";
                // The DKIM header hash ends with the DKIM-Signature header itself, with its b=
                // still empty and without its trailing CRLF. So the value built above must match
                // the header written later byte for byte.
                ByteBuffer data = SignatureHelper.ExtractHeaders((ByteCursor)header, method, names, ref signedHeaders);
                string value = string.Format("v=1; a=rsa-sha256; c={0}/{0}; d={1}; s={2}; q=dns/txt;{3} h={4}; bh={5}; b=", method,
                    settings.DkimDomain, settings.DkimSelector, settings.SignPartial ? string.Format(" l={0};", hashedLength) : "",
                    signedHeaders.TrimEnd(':'), bodyHash);
                string dkimHeader = string.Format("DKIM-Signature: {0}{1}{1}", value, MimeUtils.NewLine);
                string ignored = "";
                ByteBuffer own = SignatureHelper.ExtractHeaders((ByteCursor)dkimHeader, method, new string[] { "DKIM-Signature" }, ref ignored);
                own.TrimEnd("\r\n");
                data.Append(own);
                // The DKIM-Signature goes before any DomainKey-Signature, and both go before the
                // original headers.
                signatures = string.Format("DKIM-Signature: {0}{1}{2}", value, SignHeaders(data, settings.PfxPath, settings.PfxPassword, settings, 0x800C), MimeUtils.NewLine) + signatures;
            }

            ByteBuffer output = new ByteBuffer(message.Length + signatures.Length);
            output.Append(signatures);
            output.Append(message);
            return output.ToArray();
        }

        private static string SignHeaders(ByteBuffer data, string pfxPath, string pfxPassword, SignatureSettings settings, uint algorithm)
        {
            Certificate certificate = new Certificate();
            if (pfxPath.Length > 0)
            {
                certificate.Load(pfxPath, pfxPassword, Certificate.CertificateKeyLocation.CRYPT_USER_KEYSET);
            }
            else
            {
                // The store is the machine store when CertStore mentions "machine", otherwise the
                // current user's. The store name defaults to "My".
                certificate.FindSubject(settings.CertSubjectName, settings.CertStore.ToLower().IndexOf("machine") != -1 ?
                    Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_LOCAL_MACHINE : Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_CURRENT_USER,
                    settings.CertStoreName.Length > 0 ? settings.CertStoreName : "My");
            }

            SignatureHelper helper = new SignatureHelper(certificate.Handle);
            try
            {
                helper.InitializeHash(algorithm);
                helper.HashData(data.m_data, 0, data.Length);
                return helper.SignHash();
            }
            finally
            {
                helper.Clear();
                certificate.Unload();
            }
        }

        private static byte[] EncodePart(MimePart part, string hostName)
        {
            ByteBuffer body = new ByteBuffer();
            // The body is encoded first because that step sets Content-Type,
            // Content-Transfer-Encoding and the boundary that the headers below then write.
            AppendBody(part, body, hostName);
            ByteBuffer output = new ByteBuffer(body.Length + 512);
            AppendPart(part, body, output);
            return output.ToArray();
        }

        private static void AppendPart(MimePart part, ByteBuffer body, ByteBuffer output)
        {
            for (int i = 0; i < part.Headers.Count; i++)
            {
                HeaderItem item = part.Headers[i] as HeaderItem;
                // Only content headers are written here. Empty ones are skipped unless ShowAnyway,
                // so the emptied Content-Transfer-Encoding of a multipart is left out.
                if (item.HeaderKey.ToLower().StartsWith("content-") && (item.HeaderValue.Length > 0 || item.ShowAnyway))
                {
                    output.Append(item.ToString());
                    output.Append(MimeUtils.NewLine);
                }
            }
            output.Append(MimeUtils.NewLine);
            output.Append(body);
        }

        /// <summary>
        /// Encodes the content of a part, with its child parts, and sets its content headers to match
        /// </summary>
        private static void AppendBody(MimePart part, ByteBuffer output, string hostName)
        {
            int count = part.MimeParts.Count;
            if (count == 0)
            {
                if (part.Headers.GetValueOfKey("Content-Type").Length == 0)
                {
                    part.Headers.ReplaceHeader("Content-Type", string.Format("text/plain;{0}charset=\"{1}\"", MimeUtils.FoldingSeparator, part.Charset));
                }

                byte[] data = part.EncodedContent;
                part.Headers.ReplaceHeader("Content-Transfer-Encoding", MimeUtils.GetTransferEncodingName(part.TransferEncoding));
                output.Append(data);
                byte[] content = part.UnencodeContent;
                // A line break is added when the encoded data lacks one, so the next boundary
                // starts a line. It is also added when the raw content ends in one, because the
                // line break before a boundary belongs to the delimiter and the content's own
                // needs another.
                if (data.Length > 0 && data[data.Length - 1] != '\n' || content.Length > 0 && content[content.Length - 1] == '\n')
                {
                    output.Append(MimeUtils.NewLine);
                }
                return;
            }

            // Each multipart takes a fresh boundary from the shared counter, so nested parts don't
            // share one.
            part.Boundary = MimeUtils.GenerateBoundary(hostName, MailStyle.EnvelopeOnly, s_index++);
            part.Headers.ReplaceHeader("Content-Transfer-Encoding", "");
            output.Append(string.Format("This is a multi-part message in MIME format.{0}{0}", MimeUtils.NewLine));
            for (int i = 0; i < count; i++)
            {
                MimePart child = part.MimeParts[i] as MimePart;
                ByteBuffer body = new ByteBuffer();
                // A child's body is encoded before its headers are written, for the same reason as
                // in EncodePart.
                AppendBody(child, body, hostName);
                output.Append(string.Format("--{0}{1}", part.Boundary, MimeUtils.NewLine));
                AppendPart(child, body, output);
            }
            output.Append(string.Format("--{0}--{1}", part.Boundary, MimeUtils.NewLine));
        }
    }
}

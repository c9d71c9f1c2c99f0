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
        public byte[] u_EncodedContent(ServerProtocol protocol)
        {
            string hostName = MimeUtils.GetLocalHostName();
            ByteBuffer body = new ByteBuffer();
            AppendBody(this, body, hostName);

            HeaderCollection headers = new HeaderCollection();
            if (m_from.Address.Length > 0)
            {
                headers.Add("From", m_from.ToEncodedString(HeaderEncoding, Charset));
            }

            for (int i = 0; i < Headers.Count; i++)
            {
                HeaderItem item = Headers[i] as HeaderItem;
                string key = item.HeaderKey.ToLower();
                if (key == "from" || key.StartsWith("content-") || key == "x-dk-file" || (key == "bcc" && protocol == ServerProtocol.SMTP))
                {
                    continue;
                }

                if (key == "subject")
                {
                    headers.Add("Subject", MimeUtils.EncodeHeader(item.HeaderValue, Charset, HeaderEncoding));
                    continue;
                }
                headers.Add(item.Copy());
            }

            DateTime now = DateTime.Now;
            if (Headers.SearchKey("Date") == -1)
            {
                TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(now);
                headers.Add("Date", string.Format("{0} {1}{2:hhmm}", now.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                    offset < TimeSpan.Zero ? "-" : "+", offset));
            }

            if (Headers.SearchKey("Message-ID") == -1)
            {
                headers.Add("Message-ID", MimeUtils.GenerateMessageId(hostName, MailStyle.EnvelopeOnly, now.Ticks / 10000, s_index++ % 4096));
            }

            if (Headers.SearchKey("MIME-Version") == -1)
            {
                headers.Add("MIME-Version", "1.0");
            }

            ByteBuffer output = new ByteBuffer(body.Length + 2048);
            output.Append(headers.ToString());
            AppendPart(this, body, output);
            return output.ToArray();
        }

        private static void AppendPart(MimePart part, ByteBuffer body, ByteBuffer output)
        {
            for (int i = 0; i < part.Headers.Count; i++)
            {
                HeaderItem item = part.Headers[i] as HeaderItem;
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
                if (data.Length > 0 && data[data.Length - 1] != '\n')
                {
                    output.Append(MimeUtils.NewLine);
                }
                return;
            }

            part.Boundary = MimeUtils.GenerateBoundary(hostName, MailStyle.EnvelopeOnly, s_index++);
            part.Headers.ReplaceHeader("Content-Transfer-Encoding", "");
            output.Append(string.Format("This is a multi-part message in MIME format.{0}{0}", MimeUtils.NewLine));
            for (int i = 0; i < count; i++)
            {
                MimePart child = part.MimeParts[i] as MimePart;
                ByteBuffer body = new ByteBuffer();
                AppendBody(child, body, hostName);
                output.Append(string.Format("--{0}{1}", part.Boundary, MimeUtils.NewLine));
                AppendPart(child, body, output);
            }
            output.Append(string.Format("--{0}--{1}", part.Boundary, MimeUtils.NewLine));
        }
    }
}

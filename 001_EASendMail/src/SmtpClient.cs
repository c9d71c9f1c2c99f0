using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace EASendMail
{
    /// <summary>
    /// Reports the outcome of one mail of a batch; set cancel to stop the rest
    /// </summary>
    public delegate void OnBatchSendMailEventHandler(Object sender, SmtpServer server, SmtpMail mail, System.Exception ep, ref bool cancel);

    /// <summary>
    /// Sends mails over SMTP, in batches, or through the EASendMail Service
    /// </summary>
    public sealed class SmtpClient
    {
        private EndPoint m_bindEndPoint = null;
        private EndPoint m_bindEndPoint6 = null;
        private Stream m_stream = null;

        public event OnBatchSendMailEventHandler OnBatchSendMail;

        public SmtpClient()
        {
        }

        /// <summary>
        /// Local IPv4 end point the socket binds to before it connects
        /// </summary>
        public EndPoint BindEndPoint
        {
            get
            {
                return m_bindEndPoint;
            }
            set
            {
                m_bindEndPoint = value;
            }
        }

        /// <summary>
        /// Local IPv6 end point the socket binds to before it connects
        /// </summary>
        public EndPoint BindEndPoint6
        {
            get
            {
                return m_bindEndPoint6;
            }
            set
            {
                m_bindEndPoint6 = value;
            }
        }

        /// <summary>
        /// Sends a mail with the server's settings; with no server, straight to the recipients' MX servers
        /// </summary>
        public void SendMail(SmtpServer server, SmtpMail mail)
        {
            byte[] data = mail.GetEncodedContent(ServerProtocol.SMTP);
            if (server != null && server.Server.Length > 0)
            {
                SendMail(server, mail, mail.Recipients, data);
                return;
            }

            AddressCollection[] domains = mail.Recipients.SplitbyDomain();
            for (int i = 0; i < domains.Length; i++)
            {
                // Recipients are grouped by domain, and the first address of a group names the
                // domain for the MX lookup.
                MailAddress first = domains[i][0] as MailAddress;
                SmtpServer[] mxServers = DnsQueryEx.QueryServers(first.GetAddressDomain());
                System.Exception error = new System.Exception(string.Format("No mail server for {0}", first.GetAddressDomain()));
                int k = 0;
                // The recipient's MX servers are tried in order, and the first success ends the
                // loop. k reaching the end means all failed. The last error is then thrown, or "No
                // mail server" if the lookup gave none.
                for (k = 0; k < mxServers.Length; k++)
                {
                    // The caller's settings (authentication, TLS and so on) are kept, but the host
                    // becomes the MX server and the port 25.
                    SmtpServer mx = server == null ? new SmtpServer(mxServers[k].Server) : server.Copy();
                    mx.Server = mxServers[k].Server;
                    mx.Port = 25;
                    try
                    {
                        SendMail(mx, mail, domains[i], data);
                        break;
                    }
                    catch (System.Exception ep)
                    {
                        error = ep;
                    }
                }

                if (k == mxServers.Length)
                {
                    throw error;
                }
            }
        }

        /// <summary>
        /// Sends the mails on maxThreads threads: a server per mail by index, the last server for the rest
        /// </summary>
        public void BatchSendMail(int maxThreads, SmtpServer[] servers, SmtpMail[] mails)
        {
            BatchSender sender = new BatchSender(maxThreads, servers, mails);
            sender.LocalEndPoint = m_bindEndPoint;
            sender.LocalEndPoint6 = m_bindEndPoint6;
            // The wrapper reads OnBatchSendMail on each call and passes cancel by reference, so a
            // subscriber can stop the remaining mails.
            sender.OnBatchSendMail += delegate(Object client, SmtpServer server, SmtpMail mail, System.Exception ep, ref bool cancel)
            {
                if (OnBatchSendMail != null)
                {
                    OnBatchSendMail(client, server, mail, ep, ref cancel);
                }
            };
            sender.Send();
        }

        /// <summary>
        /// Queues a mail to the EASendMail Service, which delivers it
        /// </summary>
        public void SendMailToQueue(SmtpServer server, SmtpMail mail)
        {
            PipeClient client = new PipeClient();
            try
            {
                client.Connect();
                client.SendMail(server, mail);
                PipeClient.PipePacket reply = client.ReadPacket();
                // Any reply other than Ack fails, with the reply data as the message. The pipe is
                // closed either way.
                if (reply.Header.Kind != PipeClient.PacketKind.Ack)
                {
                    throw new System.Exception(reply.Data);
                }
            }
            finally
            {
                client.Close();
            }
        }

        private void SendMail(SmtpServer server, SmtpMail mail, AddressCollection recipients, byte[] data)
        {
            try
            {
                Connect(server);
                Expect(ReadReply(), 220);

                // The mail's own setting wins over the server's unless it is None.
                DeliveryNotificationOptions notify = mail.DeliveryNotification != DeliveryNotificationOptions.None ? mail.DeliveryNotification : server.DeliveryNotification;
                // AUTH, PIPELINING, DSN and STARTTLS are advertised only in an EHLO reply. Any of
                // them forces EHLO even when EHLO itself isn't asked for.
                bool extended = server.EHLO || server.User.Length > 0 || server.PIPELINING || notify != DeliveryNotificationOptions.None
                    || server.ConnectType == SmtpConnectType.ConnectSTARTTLS;
                string capabilities = Hello(server, extended);

                if (server.ConnectType == SmtpConnectType.ConnectSTARTTLS)
                {
                    if (!HasCapability(capabilities, "STARTTLS"))
                    {
                        throw new System.Exception("The server doesn't support STARTTLS: " + capabilities);
                    }
                    Command("STARTTLS\r\n", 220);
                    StartTls(server.Server);
                    // The capabilities from before TLS are dropped, and EHLO is sent again over
                    // the encrypted stream. AUTH and other extensions may be offered only after
                    // TLS.
                    capabilities = Hello(server, true);
                }

                if (server.User.Length > 0)
                {
                    Authenticate(server, capabilities);
                }

                string notifyParameter = "";
                if (notify != DeliveryNotificationOptions.None)
                {
                    if (HasCapability(capabilities, "DSN"))
                    {
                        notifyParameter = " NOTIFY=NEVER";
                        if (notify != DeliveryNotificationOptions.Never)
                        {
                            StringBuilder kinds = new StringBuilder();
                            kinds.Append((notify & DeliveryNotificationOptions.OnSuccess) != 0 ? ",SUCCESS" : "");
                            kinds.Append((notify & DeliveryNotificationOptions.OnFailure) != 0 ? ",FAILURE" : "");
                            kinds.Append((notify & DeliveryNotificationOptions.Delay) != 0 ? ",DELAY" : "");
                            // Substring(1) drops the leading comma. OnSuccess with OnFailure gives
                            // " NOTIFY=SUCCESS,FAILURE".
                            notifyParameter = " NOTIFY=" + kinds.ToString().Substring(1);
                        }
                    }
                    else if (!mail.IgnoreDeliveryNotificationError && !server.IgnoreDeliveryNotificationError)
                    {
                        throw new System.Exception("The server doesn't support delivery status notification: " + capabilities);
                    }
                }

                // The envelope sender is the server's MailFrom if set, otherwise the Return-Path,
                // otherwise From.
                string sender = server.MailFrom.Length > 0 ? new MailAddress(server.MailFrom).Address :
                    (mail.ReturnPath.Address.Length > 0 ? mail.ReturnPath.Address : mail.From.Address);
                StringBuilder envelope = new StringBuilder(string.Format("MAIL FROM:<{0}>\r\n", sender));
                for (int i = 0; i < recipients.Count; i++)
                {
                    string rcpt = (recipients[i] as MailAddress).ToRcptToString();
                    // The last two characters, the line ending, are dropped so NOTIFY goes on the
                    // RCPT TO line itself.
                    envelope.Append(rcpt.Substring(0, rcpt.Length - 2) + notifyParameter + "\r\n");
                }

                // Pipelining is used only when the caller asks and the server offers it. The whole
                // envelope and DATA are then written at once. One reply per command is read in the
                // same order, and only the last one (DATA) expects 354.
                bool pipelining = server.PIPELINING && HasCapability(capabilities, "PIPELINING");
                if (pipelining)
                {
                    envelope.Append("DATA\r\n");
                    Write(envelope.ToString());
                }
                // The envelope split into commands gives one expected reply each. Without
                // pipelining, each command is sent only after the previous reply.
                string[] commands = envelope.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < commands.Length; i++)
                {
                    if (!pipelining)
                    {
                        Write(commands[i] + "\r\n");
                    }
                    Expect(ReadReply(), i == commands.Length - 1 && pipelining ? 354 : 250);
                }
                if (!pipelining)
                {
                    Command("DATA\r\n", 354);
                }

                MemoryStream content = new MemoryStream(data.Length + 1024);
                for (int i = 0; i < data.Length; i++)
                {
                    // Dot-stuffing: a '.' at the start of a line gets a second '.', so no body
                    // line can read as the lone "." that ends DATA. A body line ".x" goes out as
                    // "..x".
                    if (data[i] == '.' && (i == 0 || data[i - 1] == '\n'))
                    {
                        content.WriteByte((byte)'.');
                    }
                    content.WriteByte(data[i]);
                }
                // The terminating "." must be on a line of its own, so a body without a final line
                // break gets one first. Empty data gets none and sends just ".\r\n".
                if (data.Length > 0 && data[data.Length - 1] != '\n')
                {
                    content.Write(Encoding.ASCII.GetBytes("\r\n"), 0, 2);
                }
                content.Write(Encoding.ASCII.GetBytes(".\r\n"), 0, 3);
                // GetBuffer avoids a copy; only the first content.Length bytes are valid.
                m_stream.Write(content.GetBuffer(), 0, (int)content.Length);
                Expect(ReadReply(), 250);

                // The mail was accepted at the 250 above, so the QUIT reply is read but not
                // checked.
                Write("QUIT\r\n");
                ReadReply();
            }
            finally
            {
                // m_stream carries the state of one connection, so an instance runs one send at a
                // time. Resetting it here lets the next send connect afresh.
                if (m_stream != null)
                {
                    m_stream.Close();
                    m_stream = null;
                }
            }
        }

        private void Connect(SmtpServer server)
        {
            bool proxy = server.SocksProxyServer.Length > 0;
            string host = proxy ? server.SocksProxyServer : server.Server;
            int port = proxy ? server.SocksProxyPort : server.Port;

            IPAddress[] addresses = Dns.GetHostAddresses(host);
            System.Exception error = new System.Exception(string.Format("Cannot resolve {0}", host));
            Socket socket = null;
            // Each resolved address is tried in turn until one connects. Only socket errors move
            // on to the next address, and the last one is thrown if none connects.
            for (int i = 0; i < addresses.Length && socket == null; i++)
            {
                socket = new Socket(addresses[i].AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    EndPoint local = addresses[i].AddressFamily == AddressFamily.InterNetworkV6 ? m_bindEndPoint6 : m_bindEndPoint;
                    if (local != null)
                    {
                        socket.Bind(local);
                    }
                    socket.Connect(addresses[i], port);
                }
                catch (SocketException ep)
                {
                    error = ep;
                    socket.Close();
                    socket = null;
                }
            }

            if (socket == null)
            {
                throw error;
            }

            // The stream owns the socket, so closing the stream closes the socket.
            m_stream = new NetworkStream(socket, true);
            // With a proxy, the TCP connection reaches the proxy. The tunnel to the mail server
            // must exist before TLS, which uses the mail server's name.
            if (proxy)
            {
                SocksConnect(server);
            }

            if (server.ConnectType == SmtpConnectType.ConnectDirectSSL)
            {
                StartTls(server.Server);
            }
        }

        private void SocksConnect(SmtpServer server)
        {
            bool auth = server.SocksProxyUser.Length > 0;
            // This is the SOCKS5 greeting: version 5, the count of methods, then method 0 (none)
            // and, with a user, method 2 (user/password).
            m_stream.Write(auth ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 }, 0, auth ? 4 : 3);
            byte[] reply = ReadBytes(2);
            if (reply[1] == 2)
            {
                byte[] user = Encoding.UTF8.GetBytes(server.SocksProxyUser);
                byte[] password = Encoding.UTF8.GetBytes(server.SocksProxyPassword);
                // The user/password subnegotiation is version 1, then each field with a one-byte
                // length.
                MemoryStream request = new MemoryStream();
                request.WriteByte(1);
                request.WriteByte((byte)user.Length);
                request.Write(user, 0, user.Length);
                request.WriteByte((byte)password.Length);
                request.Write(password, 0, password.Length);
                m_stream.Write(request.ToArray(), 0, (int)request.Length);
                if (ReadBytes(2)[1] != 0)
                {
                    throw new System.Exception("SOCKS5 proxy refused the user or password");
                }
            }
            else if (reply[1] != 0)
            {
                throw new System.Exception("SOCKS5 proxy accepts no authentication method offered");
            }

            byte[] host = Encoding.ASCII.GetBytes(server.Server);
            MemoryStream connect = new MemoryStream();
            // The CONNECT request is version 5, command 1, reserved 0, address type 3 (a domain
            // name), then the name's length and the name. The proxy resolves the mail server
            // itself.
            connect.Write(new byte[] { 5, 1, 0, 3, (byte)host.Length }, 0, 5);
            connect.Write(host, 0, host.Length);
            // The port goes big-endian; 587 is sent as 0x02, 0x4B.
            connect.WriteByte((byte)(server.Port >> 8));
            connect.WriteByte((byte)server.Port);
            m_stream.Write(connect.ToArray(), 0, (int)connect.Length);

            reply = ReadBytes(4);
            if (reply[1] != 0)
            {
                throw new System.Exception(string.Format("SOCKS5 proxy failed to connect to {0}:{1}, code {2}", server.Server, server.Port, reply[1]));
            }
            // The bound address in the reply has a variable length: 4 bytes for IPv4 (type 1), 16
            // for IPv6 (type 4), or a length byte and a name. It is read and dropped together with
            // the 2 port bytes. This leaves the stream at the SMTP greeting.
            int length = reply[3] == 1 ? 4 : (reply[3] == 4 ? 16 : ReadBytes(1)[0]);
            ReadBytes(length + 2);
        }

        private void StartTls(string host)
        {
            // The SSL stream owns the inner stream, so closing m_stream later closes both.
            // Replacing m_stream sends all later traffic through TLS.
            SslStream ssl = new SslStream(m_stream, false);
            ssl.AuthenticateAsClient(host);
            m_stream = ssl;
        }

        private string Hello(SmtpServer server, bool extended)
        {
            if (!extended)
            {
                return Command(string.Format("HELO {0}\r\n", server.HeloDomain), 250);
            }
            return Command(string.Format("EHLO {0}\r\n", server.HeloDomain), 250);
        }

        private static bool HasCapability(string capabilities, string name)
        {
            string[] lines = capabilities.Split('\n');
            // The first line is the greeting, so scanning starts at the second. Each line's
            // keyword follows the four-character "250-" or "250 " prefix, and is compared
            // case-insensitively up to the first space.
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length > 4 && string.Compare((line.Substring(4) + " ").Split(' ')[0], name, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        private void Authenticate(SmtpServer server, string capabilities)
        {
            SmtpAuthType type = server.AuthType;
            if (type == SmtpAuthType.AuthAuto)
            {
                string auth = "";
                string[] lines = capabilities.Split('\n');
                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i].Trim().ToUpper();
                    if (line.Length > 4 && (line.Substring(4).StartsWith("AUTH ") || line.Substring(4).StartsWith("AUTH=")))
                    {
                        // Substring(9) skips "250-AUTH " or "250-AUTH=". Each name list is padded
                        // with spaces, so the checks below match whole names only: " LOGIN " can't
                        // hit inside another mechanism name.
                        auth += " " + line.Substring(9) + " ";
                    }
                }

                // Automatic choice prefers CRAM-MD5, then LOGIN, then PLAIN.
                if (auth.IndexOf(" CRAM-MD5 ") != -1)
                {
                    type = SmtpAuthType.AuthCramMd5;
                }
                else if (auth.IndexOf(" LOGIN ") != -1)
                {
                    type = SmtpAuthType.AuthLogin;
                }
                else if (auth.IndexOf(" PLAIN ") != -1)
                {
                    type = SmtpAuthType.AuthPlain;
                }
                else
                {
                    throw new System.Exception("The server offers no supported authentication: " + capabilities);
                }
            }

            if (type == SmtpAuthType.AuthPlain)
            {
                // PLAIN sends an empty authorization identity, then NUL, user, NUL, password.
                Command(string.Format("AUTH PLAIN {0}\r\n", ToBase64(string.Format("\0{0}\0{1}", server.User, server.Password))), 235);
            }
            else if (type == SmtpAuthType.AuthLogin)
            {
                Command("AUTH LOGIN\r\n", 334);
                Command(ToBase64(server.User) + "\r\n", 334);
                Command(ToBase64(server.Password) + "\r\n", 235);
            }
            else
            {
                string reply = Command("AUTH CRAM-MD5\r\n", 334);
                // The challenge is the base64 text after "334 ".
                byte[] challenge = Convert.FromBase64String(reply.Substring(4).Trim());
                byte[] key = Encoding.UTF8.GetBytes(server.Password);
                // These are the HMAC-MD5 steps with its 64-byte block. A key longer than the block
                // is hashed first. The key is padded with zeros, then XORed with 0x36 for the
                // inner pad and 0x5c for the outer.
                if (key.Length > 64)
                {
                    key = CryptoInterop.ComputeMd5Hash(0, key, null);
                }
                byte[] inner = new byte[64];
                byte[] outer = new byte[64];
                for (int i = 0; i < 64; i++)
                {
                    inner[i] = (byte)((i < key.Length ? key[i] : 0) ^ 0x36);
                    outer[i] = (byte)((i < key.Length ? key[i] : 0) ^ 0x5c);
                }
                byte[] digest = CryptoInterop.ComputeMd5Hash(0, outer, CryptoInterop.ComputeMd5Hash(0, inner, challenge));
                StringBuilder hex = new StringBuilder();
                for (int i = 0; i < digest.Length; i++)
                {
                    hex.Append(digest[i].ToString("x2"));
                }
                // The response is "user digest", where the digest is 32 lowercase hex characters
                // for the 16-byte MD5 result.
                Command(ToBase64(string.Format("{0} {1}", server.User, hex)) + "\r\n", 235);
            }
        }

        private static string ToBase64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        private string Command(string command, int expected)
        {
            Write(command);
            return Expect(ReadReply(), expected);
        }

        private void Write(string command)
        {
            byte[] data = Encoding.UTF8.GetBytes(command);
            m_stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Only the leading reply code is checked. A mismatch throws with the server's trimmed
        /// reply as the message.
        /// </summary>
        private static string Expect(string reply, int expected)
        {
            if (!reply.StartsWith(expected.ToString()))
            {
                throw new System.Exception(reply.Trim());
            }
            return reply;
        }

        private byte[] ReadBytes(int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            // Read may return fewer bytes than asked, so it loops. Zero means the peer closed the
            // connection.
            while (read < count)
            {
                int n = m_stream.Read(data, read, count - read);
                if (n <= 0)
                {
                    throw new IOException("The connection was closed by the server");
                }
                read += n;
            }
            return data;
        }

        /// <summary>
        /// Reads a reply, all its lines ("250-" ... "250 ")
        /// </summary>
        private string ReadReply()
        {
            StringBuilder reply = new StringBuilder();
            while (true)
            {
                StringBuilder line = new StringBuilder();
                byte b = 0;
                while (b != '\n')
                {
                    b = ReadBytes(1)[0];
                    line.Append((char)b);
                }
                reply.Append(line.ToString());
                // A line whose fourth character is '-' continues the reply, as in
                // "250-PIPELINING". A line shorter than four characters also ends it.
                if (line.Length < 4 || line[3] != '-')
                {
                    return reply.ToString();
                }
            }
        }
    }
}

/*
 * Holds the connection and account settings for one mail server: host and port, connection and
 * authentication types, credentials, EHLO and PIPELINING switches, SOCKS proxy details and
 * Exchange options. A server can be built from a string of the form "host" or "host port", which
 * also works through an implicit conversion from string. Most string setters turn null into an
 * empty string, so Validate and ToConversationString can test Length directly. Copy duplicates the
 * settings field by field. ToConversationString renders them as CRLF-ended lines with passwords
 * masked, and Validate checks the fields the two Exchange protocols need.
 */
namespace EASendMail
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Net.Sockets;

    public sealed class SmtpServer
    {
        private bool m_ehlo;
        private string m_server = "";
        private ushort m_mxPreference;
        /// <summary>
        /// The default port; the Port setter also falls back to 25 when it is given 0.
        /// </summary>
        private int m_port = 25;
        private bool m_pipelining;
        private bool m_ignoreDeliveryNotificationError;
        private bool m_useDefaultCredentials;
        private SmtpConnectType m_connectType;
        private SmtpAuthType m_authType;
        private string m_user = "";
        private string m_saveCopyUser = "";
        private string m_ewsImpersonatedUser = "";
        private string m_drafts = "drafts";
        private string m_password = "";
        private ServerProtocol m_protocol;
        private string m_alias = "";
        /// <summary>
        /// Evaluated once for each new instance; the HeloDomain setter can replace it.
        /// </summary>
        private string m_heloDomain = MimeUtils.GetLocalHostName();
        private string m_mailFrom = "";
        private DeliveryNotificationOptions m_deliveryNotification;
        /// <summary>
        /// SOCKS defaults are Socks5 and port 1080, but SocksProxyServer starts empty.
        /// </summary>
        private SocksProxyProtocol m_proxyProtocol = SocksProxyProtocol.Socks5;
        private string m_socksProxyServer = "";
        private int m_socksProxyPort = 1080;
        private string m_socksProxyUser = "";
        private string m_socksProxyPassword = "";

        /// <summary>
        /// Splits at the last space, so "host 587" gives Server "host" and Port 587. If the tail is
        /// not a number, as in "host abc" or "host " with a trailing space, int.Parse throws, the
        /// exception is swallowed and Port keeps its default of 25. A tail of "0" also ends at 25
        /// through the Port setter, and a null argument throws at LastIndexOf.
        /// </summary>
        public SmtpServer(string server)
        {
            int pos = server.LastIndexOf(" ");

            if (pos != -1)
            {
                // Trim drops any extra spaces, so "host  587" still yields "host".
                this.Server = server.Substring(0, pos).Trim();

                try
                {
                    // A tail too large for int, such as "99999999999", throws OverflowException
                    // and is caught the same way; a negative number such as "-1" is stored as
                    // given.
                    this.Port = int.Parse(server.Substring(pos + 1).Trim());
                }
                catch (System.Exception)
                {
                    // Port is incorrect. Use default port
                }
            }
            else
            {
                this.Server = server;
            }
        }

        /// <summary>
        /// Sets m_port directly, so unlike the Port setter a port of 0 stays 0 instead of becoming
        /// 25, and the server string is not split at spaces.
        /// </summary>
        public SmtpServer(string server, int port)
        {
            this.Server = server;
            this.m_port = port;
        }

        /// <summary>
        /// Lets a plain string stand wherever a SmtpServer is expected; it goes through the
        /// one-argument constructor, so "host 465" also sets the port.
        /// </summary>
        public static implicit operator SmtpServer(string str)
        {
            return new SmtpServer(str);
        }

        public bool PIPELINING
        {
            get
            {
                return this.m_pipelining;
            }
            set
            {
                this.m_pipelining = value;
            }
        }

        /// <summary>
        /// Unlike most string properties here, this one and EWSImpersonatedUser store null as
        /// given, so they can be null after assignment and Copy passes that null on.
        /// </summary>
        public string SaveCopyUser
        {
            get
            {
                return this.m_saveCopyUser;
            }
            set
            {
                this.m_saveCopyUser = value;
            }
        }

        public string EWSImpersonatedUser
        {
            get
            {
                return this.m_ewsImpersonatedUser;
            }
            set
            {
                this.m_ewsImpersonatedUser = value;
            }
        }

        public bool UseDefaultCredentials
        {
            get
            {
                return this.m_useDefaultCredentials;
            }
            set
            {
                this.m_useDefaultCredentials = value;
            }
        }

        public string SocksProxyServer
        {
            get
            {
                return this.m_socksProxyServer;
            }

            set
            {
                this.m_socksProxyServer = value == null ? "" : value;
            }
        }

        public string SocksProxyUser
        {
            get
            {
                return this.m_socksProxyUser;
            }

            set
            {
                this.m_socksProxyUser = value == null ? "" : value;
            }
        }

        public string SocksProxyPassword
        {
            get
            {
                return this.m_socksProxyPassword;
            }

            set
            {
                this.m_socksProxyPassword = value == null ? "" : value;
            }
        }

        public SocksProxyProtocol ProxyProtocol
        {
            get
            {
                return this.m_proxyProtocol;
            }
            set
            {
                this.m_proxyProtocol = value;
            }
        }

        public int SocksProxyPort
        {
            get
            {
                return this.m_socksProxyPort;
            }

            // There is no zero fallback here as there is for Port, so 0 is stored as 0.
            set
            {
                this.m_socksProxyPort = value;
            }
        }

        public string Server
        {
            get
            {
                return this.m_server;
            }

            set
            {
                this.m_server = value == null ? "" : value;
            }
        }

        public ushort MXPreference
        {
            get
            {
                return this.m_mxPreference;
            }

            set
            {
                this.m_mxPreference = value;
            }
        }

        public int Port
        {
            get
            {
                return this.m_port;
            }

            // 0 becomes the default 25; any other value, negative ones included, is stored
            // unchanged.
            set
            {
                this.m_port = value == 0 ? 25 : value;
            }
        }

        public SmtpConnectType ConnectType
        {
            get
            {
                return this.m_connectType;
            }

            set
            {
                this.m_connectType = value;
            }
        }

        public DeliveryNotificationOptions DeliveryNotification
        {
            get
            {
                return this.m_deliveryNotification;
            }

            set
            {
                this.m_deliveryNotification = value;
            }
        }

        public bool IgnoreDeliveryNotificationError
        {
            get
            {
                return this.m_ignoreDeliveryNotificationError;
            }

            set
            {
                this.m_ignoreDeliveryNotificationError = value;
            }
        }

        public SmtpAuthType AuthType
        {
            get
            {
                return this.m_authType;
            }

            set
            {
                this.m_authType = value;
            }
        }

        public bool EHLO
        {
            get
            {
                return this.m_ehlo;
            }

            set
            {
                this.m_ehlo = value;
            }
        }

        public string User
        {
            get
            {
                return this.m_user;
            }

            set
            {
                this.m_user = value == null ? "" : value;
            }
        }

        public string Alias
        {
            get
            {
                return this.m_alias;
            }

            set
            {
                this.m_alias = value == null ? "" : value;
            }
        }

        public string Drafts
        {
            get
            {
                return this.m_drafts;
            }

            set
            {
                this.m_drafts = value == null ? "" : value;
            }
        }

        public string Password
        {
            get
            {
                return this.m_password;
            }

            set
            {
                this.m_password = value == null ? "" : value;
            }
        }

        public string HeloDomain
        {
            get
            {
                return this.m_heloDomain;
            }

            set
            {
                this.m_heloDomain = value == null ? "" : value;
            }
        }

        public string MailFrom
        {
            get
            {
                return this.m_mailFrom;
            }

            set
            {
                this.m_mailFrom = value == null ? "" : value;
            }
        }

        /// <summary>
        /// Copies all 24 fields, either through the constructor or the setters. Since the fields
        /// are strings, enums and numbers, the copy shares no mutable state with the original. A
        /// new field must be added here too, or copies will fall back to its default.
        /// </summary>
        public SmtpServer Copy()
        {
            SmtpServer smtpServer = new SmtpServer(this.Server);

            smtpServer.User = this.User;
            // Assigned after construction, so it replaces whatever port the constructor parsed;
            // because it goes through the setter, a port of 0 set by the two-argument constructor
            // becomes 25 in the copy.
            smtpServer.Port = this.Port;
            smtpServer.Password = this.Password;
            smtpServer.MailFrom = this.MailFrom;
            smtpServer.ConnectType = this.ConnectType;
            smtpServer.AuthType = this.AuthType;
            smtpServer.EHLO = this.EHLO;
            smtpServer.MXPreference = this.MXPreference;
            smtpServer.HeloDomain = this.HeloDomain;
            smtpServer.SocksProxyServer = this.SocksProxyServer;
            smtpServer.SocksProxyPort = this.SocksProxyPort;
            smtpServer.SocksProxyUser = this.SocksProxyUser;
            smtpServer.SocksProxyPassword = this.SocksProxyPassword;
            smtpServer.ProxyProtocol = this.ProxyProtocol;
            smtpServer.DeliveryNotification = this.DeliveryNotification;
            smtpServer.Protocol = this.Protocol;
            smtpServer.Alias = this.Alias;
            smtpServer.Drafts = this.Drafts;
            smtpServer.PIPELINING = this.PIPELINING;
            smtpServer.SaveCopyUser = this.SaveCopyUser;
            smtpServer.EWSImpersonatedUser = this.EWSImpersonatedUser;
            smtpServer.IgnoreDeliveryNotificationError = this.IgnoreDeliveryNotificationError;
            smtpServer.UseDefaultCredentials = this.UseDefaultCredentials;

            return smtpServer;
        }

        public ServerProtocol Protocol
        {
            get
            {
                return m_protocol;
            }

            set
            {
                m_protocol = value;
            }
        }

        /// <summary>
        /// Writes one "Name: value" line ending in CRLF per setting, and a password shows as eight
        /// asterisks when set and as blank when empty. MXPreference, DeliveryNotification,
        /// IgnoreDeliveryNotificationError, SaveCopyUser and EWSImpersonatedUser are not included.
        /// </summary>
        public string ToConversationString()
        {
            StringBuilder buf = new StringBuilder();

            buf.Append(string.Format("Server: {0}\r\n", this.Server));
            buf.Append(string.Format("Port: {0}\r\n", this.Port));
            buf.Append(string.Format("ConnectType: {0}\r\n", this.ConnectType));
            buf.Append(string.Format("Protocol: {0}\r\n", this.Protocol));
            buf.Append(string.Format("AuthType: {0}\r\n", this.AuthType));
            buf.Append(string.Format("UseDefaultCredentials: {0}\r\n", this.UseDefaultCredentials));
            buf.Append(string.Format("User: {0}\r\n", this.User));
            buf.Append(string.Format("Alias: {0}\r\n", this.Alias));
            buf.Append(string.Format("Drafts: {0}\r\n", this.Drafts));
            buf.Append(string.Format("Password: {0}\r\n", this.Password.Length > 0 ? "********" : ""));
            buf.Append(string.Format("EHLO: {0}\r\n", this.EHLO));
            buf.Append(string.Format("PIPELINING: {0}\r\n", this.PIPELINING));
            buf.Append(string.Format("HeloDomain: {0}\r\n", this.HeloDomain));
            buf.Append(string.Format("MailFrom: {0}\r\n", this.MailFrom));
            buf.Append(string.Format("SocksProxyServer: {0}\r\n", this.SocksProxyServer));
            buf.Append(string.Format("SocksProxyPort: {0}\r\n", this.SocksProxyPort));
            buf.Append(string.Format("SocksProxyUser: {0}\r\n", this.SocksProxyUser));
            buf.Append(string.Format("SocksProxyPassword: {0}\r\n", this.SocksProxyPassword.Length > 0 ? "********" : ""));
            buf.Append(string.Format("ProxyProtocol: {0}\r\n", this.ProxyProtocol));

            return buf.ToString();
        }

        /// <summary>
        /// Only ExchangeWebDav and ExchangeEWS are checked, and any other protocol returns with no
        /// checks. A failure throws a plain System.Exception carrying a message, so callers have to
        /// catch the base type.
        /// </summary>
        public void Validate()
        {
            if (this.Protocol == ServerProtocol.ExchangeWebDav)
            {
                if (this.Server.Length == 0)
                    throw new System.Exception("Server Address for Exchange WebDAV is required!");

                // WebDAV needs a user unless default credentials are used, and it never requires a
                // password.
                if (this.User.Length == 0 && !this.UseDefaultCredentials)
                    throw new System.Exception("User for Exchange WebDAV is required!");
            }
            else if (m_protocol == ServerProtocol.ExchangeEWS)
            {
                if (this.Server.Length == 0)
                    throw new System.Exception("Server Address for Exchange Web Service is required!");

                // EWS needs both a user and a password: a set user with an empty password throws,
                // unless UseDefaultCredentials is true, in which case neither is needed.
                if (this.User.Length == 0 || this.Password.Length == 0)
                {
                    if(!this.UseDefaultCredentials)
                        throw new System.Exception("User and Password for Exchange Web Service is required!");
                }
            }
        }

    }
}

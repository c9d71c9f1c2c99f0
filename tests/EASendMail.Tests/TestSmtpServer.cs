using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace EASendMail.Tests
{
    /// <summary>A received mail: envelope, content and how the session went</summary>
    public sealed class ReceivedMail
    {
        public string Helo = "";
        public string MailFrom = "";
        public List<string> Recipients = new List<string>();
        public byte[] Data;
        public bool Pipelined;
        public bool Tls;
        public string AuthMethod = "";
    }

    /// <summary>A small SMTP server on 127.0.0.1 for the tests, with the extensions each test asks for</summary>
    public sealed class TestSmtpServer : IDisposable
    {
        static readonly X509Certificate2 s_certificate = Trusted(CreateCertificate());
        public X509Certificate2 Certificate = s_certificate;
        readonly TcpListener m_listener;
        public bool Dsn, Pipelining, StartTls, DirectTls;
        public string Auth = "";
        public string User = "user", Password = "secret";
        public string RefuseRecipient = "refused@";
        public readonly List<ReceivedMail> Mails = new List<ReceivedMail>();
        public readonly List<string> Errors = new List<string>();

        public TestSmtpServer(int port = 0)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        public SmtpServer Server() => new SmtpServer("127.0.0.1", Port);

        public ReceivedMail WaitForMail(int count = 1)
        {
            for (int i = 0; i < 100 && Mails.Count < count; i++) Thread.Sleep(50);
            lock (Mails) return Mails[count - 1];
        }

        public static X509Certificate2 CreateCertificate()
        {
            using RSA rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            return new X509Certificate2(cert.Export(X509ContentType.Pfx));
        }

        // the SMTP client checks the server's certificate: the tests' own is a trusted root of this user while they run
        static X509Certificate2 Trusted(X509Certificate2 certificate)
        {
            var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Add(new X509Certificate2(certificate.RawData));
            AppDomain.CurrentDomain.ProcessExit += (s, e) => root.Remove(new X509Certificate2(certificate.RawData));
            return certificate;
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = m_listener.AcceptTcpClient(); } catch { return; }
                new Thread(() => { try { Session(client); } catch (Exception e) { Errors.Add(e.Message); } finally { client.Close(); } }) { IsBackground = true }.Start();
            }
        }

        void Session(TcpClient client)
        {
            Stream stream = client.GetStream();
            var mail = new ReceivedMail();
            if (DirectTls) { stream = Secure(stream); mail.Tls = true; }
            var reader = new LineReader(stream);
            Reply(stream, "220 localhost ESMTP test");
            bool authenticated = false;
            while (true)
            {
                string line = reader.ReadLine();
                if (line == null) return;
                string verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "EHLO")
                {
                    mail.Helo = line;
                    var ext = new List<string> { "localhost" };
                    if (Pipelining) ext.Add("PIPELINING");
                    if (Dsn) ext.Add("DSN");
                    if (StartTls && !mail.Tls) ext.Add("STARTTLS");
                    if (Auth.Length > 0) ext.Add("AUTH " + Auth);
                    for (int i = 0; i < ext.Count; i++) Reply(stream, (i == ext.Count - 1 ? "250 " : "250-") + ext[i]);
                }
                else if (verb == "HELO") { mail.Helo = line; Reply(stream, "250 localhost"); }
                else if (verb == "STARTTLS") { Reply(stream, "220 go ahead"); stream = Secure(stream); reader = new LineReader(stream); mail.Tls = true; }
                else if (verb == "AUTH")
                {
                    string[] parts = line.Split(' ');
                    mail.AuthMethod = parts[1].ToUpperInvariant();
                    string user, password = null;
                    if (mail.AuthMethod == "PLAIN")
                    {
                        string[] fields = Decode(parts[2]).Split('\0');
                        user = fields[1]; password = fields[2];
                    }
                    else if (mail.AuthMethod == "LOGIN")
                    {
                        Reply(stream, "334 VXNlcm5hbWU6");
                        user = Decode(reader.ReadLine());
                        Reply(stream, "334 UGFzc3dvcmQ6");
                        password = Decode(reader.ReadLine());
                    }
                    else
                    {
                        string challenge = "<1896.697170952@localhost>";
                        Reply(stream, "334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes(challenge)));
                        string[] answer = Decode(reader.ReadLine()).Split(' ');
                        user = answer[0];
                        string expected = Convert.ToHexString(HMACMD5.HashData(Encoding.UTF8.GetBytes(Password), Encoding.ASCII.GetBytes(challenge))).ToLowerInvariant();
                        if (answer[1] == expected) password = Password;
                    }
                    authenticated = user == User && password == Password;
                    Reply(stream, authenticated ? "235 authenticated" : "535 5.7.8 authentication failed");
                }
                else if (verb == "MAIL")
                {
                    mail.MailFrom = line;
                    mail.Pipelined = reader.HasBuffered;
                    Reply(stream, Auth.Length > 0 && !authenticated ? "530 authentication required" : "250 ok");
                }
                else if (verb == "RCPT")
                {
                    if (line.Contains(RefuseRecipient)) { Reply(stream, "550 5.1.1 no such user here"); continue; }
                    mail.Recipients.Add(line);
                    Reply(stream, "250 ok");
                }
                else if (verb == "DATA")
                {
                    Reply(stream, "354 end with .");
                    var data = new MemoryStream();
                    string l;
                    while ((l = reader.ReadLine()) != ".")
                    {
                        byte[] b = Encoding.UTF8.GetBytes((l.StartsWith(".") ? l.Substring(1) : l) + "\r\n");
                        data.Write(b, 0, b.Length);
                    }
                    mail.Data = data.ToArray();
                    lock (Mails) Mails.Add(mail);
                    Reply(stream, "250 queued");
                    mail = new ReceivedMail { Tls = mail.Tls };
                }
                else if (verb == "QUIT") { Reply(stream, "221 bye"); return; }
                else Reply(stream, "502 unknown command");
            }
        }

        static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

        Stream Secure(Stream stream)
        {
            var ssl = new SslStream(stream, false);
            ssl.AuthenticateAsServer(Certificate);
            return ssl;
        }

        static void Reply(Stream stream, string line)
        {
            byte[] data = Encoding.ASCII.GetBytes(line + "\r\n");
            stream.Write(data, 0, data.Length);
        }

        public void Dispose() => m_listener.Stop();

        sealed class LineReader
        {
            readonly Stream m_stream;
            readonly byte[] m_buffer = new byte[65536];
            int m_start, m_end;
            public LineReader(Stream stream) { m_stream = stream; }
            public bool HasBuffered => m_start < m_end;
            public string ReadLine()
            {
                var line = new MemoryStream();
                while (true)
                {
                    if (m_start == m_end)
                    {
                        m_start = 0;
                        m_end = m_stream.Read(m_buffer, 0, m_buffer.Length);
                        if (m_end <= 0) return null;
                    }
                    byte b = m_buffer[m_start++];
                    if (b == '\n') return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                    line.WriteByte(b);
                }
            }
        }
    }
}

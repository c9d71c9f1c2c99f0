// Stand-in of the EASendMail Service, the Windows service that delivers the mails PipeClient queues.
// It listens on the Unix-domain socket that carries the service's named pipe (see stubs/win32/kernel32.c),
// stores each queued mail as an .eml file in the folder it is given and answers Ack, or Error with a reason.
// It delivers nothing.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EASendMailService
{
    public static class Program
    {
        public const string PipeName = "{60D44363-67D1-48ba-96A2-600D04F4F228}";
        const int Signature = 61185, KindMail = 1, KindError = 5, KindAck = 7;

        public static string SocketPath =>
            Path.Combine(Environment.GetEnvironmentVariable("EASENDMAIL_PIPE_DIR") ?? "/tmp", PipeName);

        // usage: EASendMailService <folder for the queued mails>
        public static void Main(string[] args)
        {
            Run(args.Length > 0 ? args[0] : "queue", CancellationToken.None);
        }

        public static void Run(string folder, CancellationToken token)
        {
            string path = SocketPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Directory.CreateDirectory(folder);
            File.Delete(path);
            using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            listener.Listen(16);
            using var stop = token.Register(() => listener.Close());
            Console.WriteLine("EASendMail Service stand-in listening on {0}", path);
            while (!token.IsCancellationRequested)
            {
                Socket client;
                try { client = listener.Accept(); } catch (Exception) { break; }
                using var stream = new NetworkStream(client, true);
                try { Serve(stream, folder); } catch (IOException) { }
            }
            File.Delete(path);
        }

        static void Serve(Stream stream, string folder)
        {
            byte[] header = ReadExact(stream, 12);
            int signature = ReadInt(header, 0), kind = ReadInt(header, 4), size = ReadInt(header, 8);
            if (signature != Signature || size < 4)
            {
                Reply(stream, KindError, "Invalid packet header");
                return;
            }
            byte[] body = ReadExact(stream, size);
            if (kind != KindMail)
            {
                Reply(stream, KindError, string.Format("Packet kind {0} is not a mail", kind));
                return;
            }
            string file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".eml");
            File.WriteAllBytes(file, body.AsSpan(4).ToArray());
            Console.WriteLine("Queued {0}", file);
            Reply(stream, KindAck, Path.GetFileName(file));
        }

        static int ReadInt(byte[] data, int offset) => IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, offset));

        static byte[] ReadExact(Stream stream, int count)
        {
            byte[] data = new byte[count];
            stream.ReadExactly(data, 0, count);
            return data;
        }

        static void Reply(Stream stream, int kind, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            var packet = new MemoryStream();
            foreach (int value in new[] { Signature, kind, 4 + body.Length, body.Length })
                packet.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)));
            packet.Write(body);
            stream.Write(packet.ToArray());
        }
    }
}

// Example of EASendMail: composes a mail from the arguments and sends it with SmtpClient.SendMail.
// usage: EASendMailExample <server> <port> <from> <to> <subject> <text> [attachment files...]
// LicenseCodePlaceholder is a placeholder, not a licence code: SmtpMail's licence check refuses it, and the example
// stops there, until your own licence code stands in its place.
using System;
using System.Text;
using EASendMail;

public static class Program
{
    private const string LicenseCodePlaceholder = "your-license-code";

    public static int Main(string[] args)
    {
        // Exit codes: 2 for usage, 1 for any failure, 0 once sent. Arguments after the sixth are
        // attachment paths.
        if (args.Length < 6)
        {
            Console.WriteLine("usage: EASendMailExample <server> <port> <from> <to> <subject> <text> [attachment files...]");
            return 2;
        }

        try
        {
            // A non-numeric port throws here and ends in the catch below with exit code 1.
            SmtpServer server = new SmtpServer(args[0], int.Parse(args[1]));
            SmtpMail mail = new SmtpMail(LicenseCodePlaceholder);
            mail.From = args[2];
            // The envelope recipients and the To header are set separately, both from the same
            // argument.
            mail.Recipients = args[3];
            mail.Headers.ReplaceHeader("To", args[3]);
            mail.Headers.ReplaceHeader("Subject", args[4]);

            MimePart text = new MimePart();
            text.Headers.ReplaceHeader("Content-Type", "text/plain; charset=\"utf-8\"");
            // The bytes are UTF-8 to match the charset declared in the Content-Type above.
            text.UnencodeContent = Encoding.UTF8.GetBytes(args[5]);
            mail.MimeParts.Add(text);
            for (int i = 6; i < args.Length; i++)
            {
                Attachment attachment = new Attachment();
                attachment.Load(args[i]);
                mail.MimeParts.Add(attachment);
            }

            new SmtpClient().SendMail(server, mail);
            Console.WriteLine("Sent \"{0}\" from {1} to {2} through {3}:{4}", args[4], args[2], args[3], server.Server, server.Port);
            return 0;
        }
        catch (Exception ep)
        {
            Console.WriteLine("Failed: {0}", ep.Message);
            return 1;
        }
    }
}

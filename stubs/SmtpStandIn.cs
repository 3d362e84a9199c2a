// Stand-in for the SMTP server (SendEmailSMTPHost, SendEmailSMTPPort): speaks as much SMTP as System.Net.Mail.SmtpClient
// uses (EHLO/HELO, MAIL, RCPT, DATA, RSET, NOOP, QUIT) and keeps each message whole, attachments included, as raw MIME.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class SmtpStandIn : StandIn
    {
        public class Mail
        {
            public string From { get; set; }
            public List<string> To { get; } = new List<string>();
            public string Raw { get; set; }
        }

        private TcpListener listener;

        /// <summary>Every message received, in order.</summary>
        public List<Mail> Messages { get; } = new List<Mail>();

        public override string UrlFrom(JObject data)
        {
            string host = Parameter(data, "SendEmailSMTPHost"), port = Parameter(data, "SendEmailSMTPPort");
            return host == null || port == null ? null : "smtp://" + host + ":" + port;
        }

        public override void Start(string url)
        {
            var uri = new Uri(url);
            listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public override void Stop()
        {
            listener?.Stop();
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Converse(client));
            }
        }

        private void Converse(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 127.0.0.1 SMTP ready");
                var mail = new Mail();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string command = line.Split(' ')[0].ToUpperInvariant();
                    switch (command)
                    {
                        case "EHLO":
                            // EHLO offers only 8BITMIME, without STARTTLS or AUTH, so no login
                            // takes place and a client that requires TLS cannot go on here.
                            writer.WriteLine("250-127.0.0.1");
                            writer.WriteLine("250 8BITMIME");
                            break;
                        case "HELO":
                            writer.WriteLine("250 127.0.0.1");
                            break;
                        case "MAIL":
                            mail = new Mail { From = Address(line) };
                            writer.WriteLine("250 OK");
                            break;
                        case "RCPT":
                            mail.To.Add(Address(line));
                            writer.WriteLine("250 OK");
                            break;
                        // DATA is taken even without a prior MAIL or RCPT, where a real server
                        // answers 503, and the message is kept with whatever sender and recipients
                        // it has.
                        case "DATA":
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            var raw = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                            {
                                raw.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                            }
                            mail.Raw = raw.ToString();
                            lock (Messages) Messages.Add(mail);
                            writer.WriteLine("250 OK: queued");
                            break;
                        case "QUIT":
                            writer.WriteLine("221 Bye");
                            return;
                        case "RSET":
                        case "NOOP":
                            writer.WriteLine("250 OK");
                            break;
                        default:
                            writer.WriteLine("502 Command not implemented");
                            break;
                    }
                }
            }
        }

        private static string Address(string line)
        {
            int start = line.IndexOf('<'), end = line.IndexOf('>');
            return start >= 0 && end > start ? line.Substring(start + 1, end - start - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
        }
    }
}

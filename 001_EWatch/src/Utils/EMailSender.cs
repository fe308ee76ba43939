/*
 * Sends one mail per Send call by speaking SMTP over a TcpClient. The stream is wrapped in an
 * SslStream either at once (SSL) or after STARTTLS. Every step goes through Command, which writes
 * a line and reads the whole reply, possibly several lines, and throws unless the reply starts
 * with 2 or 3. Send leaves the connection in _client and _stream, including when it throws
 * partway, and Dispose closes both. The message text comes from GetMessage, with the body as
 * base64 UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace EWatch.Utils
{
    /// <summary>
    /// Sends a mail by speaking SMTP itself over TcpClient/SslStream.
    /// </summary>
    public class EMailSender : IDisposable
    {
        public enum Protections
        {
            None,
            /// <summary>TLS from the first byte</summary>
            SSL,
            /// <summary>upgrade to TLS after EHLO</summary>
            STARTTLS,
        }

        public enum AuthenticateMethods
        {
            None,
            Plain,
            Login,
        }

        private readonly string _host;
        private readonly int _port;
        private readonly Protections _protection;
        private readonly AuthenticateMethods _authMethod;
        private readonly string _userId;
        private readonly string _password;
        /// <summary>
        /// Passed to SslStream; when it is null, SslStream applies its default certificate
        /// validation.
        /// </summary>
        private readonly RemoteCertificateValidationCallback _certificateValidation;
        private TcpClient _client;
        private Stream _stream;

        public EMailSender(string host, int port, Protections protection, AuthenticateMethods authMethod,
            string userId, string password, RemoteCertificateValidationCallback certificateValidation)
        {
            _host = host;
            _port = port;
            _protection = protection;
            _authMethod = authMethod;
            _userId = userId;
            _password = password;
            _certificateValidation = certificateValidation;
        }

        public void Send(string subject, string body, MailAddress from, MailAddress[] to, MailAddress[] cc, MailAddress[] bcc, bool urgent)
        {
            // cc feeds both the RCPT commands and the Cc header, so null becomes an empty array
            // here.
            cc = cc ?? new MailAddress[0];
            _client = new TcpClient(_host, _port);
            _stream = _client.GetStream();
            if (_protection == Protections.SSL)
            {
                StartTls();
            }
            // With null, Command sends nothing and only reads the server's greeting. On SSL that
            // greeting already arrives over TLS, which is why StartTls runs first.
            Command(null);
            Command("EHLO " + Dns.GetHostName());
            if (_protection == Protections.STARTTLS)
            {
                Command("STARTTLS");
                StartTls();
                // After STARTTLS, SMTP discards the earlier session state, so the client has to
                // greet the server again.
                Command("EHLO " + Dns.GetHostName());
            }
            Authenticate();
            Command(string.Format("MAIL FROM:<{0}>", from.Address));
            // bcc recipients get RCPT commands only and never appear in the headers, which keeps
            // them hidden from the other recipients.
            foreach (MailAddress address in to.Concat(cc).Concat(bcc ?? new MailAddress[0]))
            {
                Command(string.Format("RCPT TO:<{0}>", address.Address));
            }
            Command("DATA");
            // A line holding a single dot ends the DATA section, and Command appends the final
            // CRLF. The body is base64, so none of its lines starts with a dot.
            Command(GetMessage(subject, body, from, to, cc, urgent) + "\r\n.");
            Command("QUIT");
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _client?.Dispose();
        }

        private void StartTls()
        {
            // Because leaveInnerStreamOpen is false, disposing the SslStream also closes the
            // network stream. The server certificate is checked against _host.
            var ssl = new SslStream(_stream, false, _certificateValidation);
            ssl.AuthenticateAsClient(_host);
            _stream = ssl;
        }

        private void Authenticate()
        {
            if (_authMethod == AuthenticateMethods.Plain)
            {
                // PLAIN sends an empty authorization identity, the user and the password,
                // separated by NUL bytes. For example, user "a" and password "b" give "\0a\0b",
                // which encodes to "AGEAYg==".
                Command("AUTH PLAIN " + Base64("\0" + _userId + "\0" + _password));
            }
            else if (_authMethod == AuthenticateMethods.Login)
            {
                // Each LOGIN step is answered with a 334 reply, which Command accepts because it
                // starts with 3.
                Command("AUTH LOGIN");
                Command(Base64(_userId));
                Command(Base64(_password));
            }
        }

        /// <summary>
        /// Sends a line (none when null) and reads the reply; a reply that is no success throws with the server's text.
        /// </summary>
        private void Command(string line)
        {
            if (line != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
                _stream.Write(data, 0, data.Length);
            }
            string reply;
            var replies = new List<string>();
            do
            {
                reply = StreamUtil.ReadLine(_stream) ?? throw new IOException("SMTP server closed the connection.");
                replies.Add(reply);
            }
            while (reply.Length > 3 && reply[3] == '-');
            // A line such as "250-SIZE" has a dash as its fourth character, so reading continues;
            // "250 OK" ends the reply. Only the first character of the last line decides success,
            // and a reply like "535 ..." throws with all of its lines joined.
            if (reply[0] != '2' && reply[0] != '3')
            {
                throw new Exception(string.Join("\n", replies));
            }
        }

        private static string GetMessage(string subject, string body, MailAddress from, MailAddress[] to, MailAddress[] cc, bool urgent)
        {
            var message = new StringBuilder();
            message.AppendFormat("From: {0}\r\n", from);
            message.AppendFormat("To: {0}\r\n", string.Join(", ", to.Select(x => x.ToString())));
            if (cc.Length > 0)
            {
                message.AppendFormat("Cc: {0}\r\n", string.Join(", ", cc.Select(x => x.ToString())));
            }
            message.AppendFormat("Subject: {0}\r\n", string.Join("\r\n", new EMailStringBuilder().Append(subject).ToStrings()));
            // The "r" format writes the time in GMT, converted from the local offset.
            message.AppendFormat("Date: {0}\r\n", DateTimeOffset.Now.ToString("r"));
            if (urgent)
            {
                message.Append("X-Priority: 1\r\n");
            }
            message.Append("MIME-Version: 1.0\r\n");
            message.Append("Content-Type: text/plain; charset=UTF-8\r\n");
            message.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            // Base64 output is cut into lines of 76 characters, the MIME limit; for example, 100
            // characters become a line of 76 and a line of 24.
            message.Append(string.Join("\r\n", Util.SplitByLength(Base64(body), 76)));
            return message.ToString();
        }

        private static string Base64(string value)
        {
            // A null value is encoded as the empty string, so a null body or password is sent as
            // "".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }
    }
}

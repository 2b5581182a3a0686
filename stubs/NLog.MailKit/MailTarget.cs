// Stand-in for NLog.MailKit's MailTarget (the package is not served here): an NLog target
// that sends every log message it receives as one e-mail through MailKit's SmtpClient.
// It holds only the members JBlazor.NlogConfig sets.
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using NLog;
using NLog.Layouts;
using NLog.Targets;

namespace NLog.MailKit
{
    public enum SmtpAuthenticationMode { None, Basic }

    public class MailTarget : TargetWithLayout
    {
        public MailTarget(string name)
        {
            Name = name;
        }

        public string SmtpServer { get; set; }
        public int SmtpPort { get; set; } = 25;
        public SecureSocketOptions SecureSocketOption { get; set; }
        public string SmtpUserName { get; set; }
        public string SmtpPassword { get; set; }
        public SmtpAuthenticationMode SmtpAuthentication { get; set; }
        public Layout Subject { get; set; }
        public Layout Body { get; set; }
        public Layout From { get; set; }
        /// <summary>Recipients separated by ';' or ','.</summary>
        public Layout To { get; set; }

        protected override void Write(LogEventInfo logEvent)
        {
            string to = To?.Render(logEvent);
            if (string.IsNullOrWhiteSpace(to))
            {
                return;
            }
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(From.Render(logEvent)));
            foreach (string address in to.Split(new[] { ';', ',' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            {
                message.To.Add(MailboxAddress.Parse(address));
            }
            message.Subject = Subject?.Render(logEvent) ?? "";
            message.Body = new TextPart("plain") { Text = (Body ?? Layout).Render(logEvent) };

            using var client = new SmtpClient();
            client.Connect(SmtpServer, SmtpPort, SecureSocketOption);
            if (SmtpAuthentication == SmtpAuthenticationMode.Basic)
            {
                client.Authenticate(SmtpUserName, SmtpPassword);
            }
            client.Send(message);
            client.Disconnect(true);
        }
    }
}

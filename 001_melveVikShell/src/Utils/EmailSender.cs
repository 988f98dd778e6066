/*
 * Builds a plain-text mail with optional attachments and sends it over SMTP, using the server and
 * credentials in a ReportEmailModel.
 */
using MailKit.Net.Smtp;
using MimeKit;
using melveVik.Shell.Models;
using melveVik.SharedModule.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace melveVik.Shell.Utils;

public static class EmailSender
{
    public static async Task Send(string subject, string body, string from, string? to, ReportEmailModel email, AppInfoModel infoModel, IEnumerable<string>? attachmentFilesPath = null)
    {
        var message = new MimeMessage();
        // A null sender or recipient falls back to the report mailbox itself.
        message.From.Add(new MailboxAddress("User", from ?? email.Address));
        message.To.Add(new MailboxAddress(infoModel.DevelopedBy, to ?? email.Address));
        message.Subject = $"{subject} | {infoModel.Name} {infoModel.Version}";
        var bodyBuilder = new BodyBuilder
        {
            TextBody = body
        };
        if (attachmentFilesPath is not null)
            foreach (var path in attachmentFilesPath)
                bodyBuilder.Attachments.Add(path);

        message.Body = bodyBuilder.ToMessageBody();

        SmtpClient client = new();
        try
        {
            // The third argument requests TLS from the start; login then uses Address rather than
            // Username, with XOAUTH2 removed so the password is used.
            client.Connect(email.Host, email.Port, true);
            try
            {
                client.AuthenticationMechanisms.Remove("XOAUTH2");
                client.Authenticate(email.Address, email.Password);
                await client.SendAsync(message);
            }
            finally
            {
                // The inner finally ends the session even when sending fails; the outer one frees
                // the client even when connecting fails.
                client.Disconnect(true);
            }
        }
        finally
        {
            client?.Dispose();
        }
    }
}

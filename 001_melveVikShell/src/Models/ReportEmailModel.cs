/*
 * SMTP server, port and mailbox credentials that EmailSender uses to mail error reports.
 */
namespace melveVik.Shell.Models;

public class ReportEmailModel
{
    public string Address { get; set; }

    public string Host { get; set; }

    public int Port { get; set; }

    public string Password { get; set; }

    public string Username { get; set; }
}

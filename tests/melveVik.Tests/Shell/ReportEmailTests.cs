/*
 * The shell's e-mail reports through EmailSender: the zipped Logs folder reaches the report mailbox
 * as an attachment, an exception report without the user's address is sent from the report mailbox
 * itself, and a wrong password fails the send. The mail server is the SMTP stand-in
 * (stubs/smtp-server/server.py, implicit TLS and login, run by Debian's python3 that has
 * python3-aiosmtpd), started on a free loopback port.
 */
using System.Diagnostics;
using System.IO.Compression;
using MailKit.Security;
using melveVik.SharedModule.Models;
using melveVik.Shell.Models;
using melveVik.Shell.Utils;
using MimeKit;
using Xunit;

namespace melveVik.Tests.Shell;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own temporary folder and its
/// own server process, and Dispose removes both afterwards.
/// </summary>
public class ReportEmailTests : IDisposable
{
    /// <summary>
    /// A GUID-named folder under the temp path keeps parallel runs apart; it holds the logs, the
    /// archive and the "mail" folder the server writes to.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), $"melveVik-mail-{Guid.NewGuid():N}");
    private readonly Process _server;
    private readonly ReportEmailModel _reportEmail;
    private readonly AppInfoModel _appInfo = new() { Name = "melveVik", Version = "1.0", DevelopedBy = "melveVik" };

    public ReportEmailTests()
    {
        // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at once
        // so the server can bind that port.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // The script is found by climbing five folders up from the test output directory, so this
        // path depends on the build output layout.
        string script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/smtp-server/server.py"));
        // Standard output is redirected so the ready line can be read; standard error is
        // redirected so it can be quoted if start-up fails.
        var startInfo = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in new[] { script, "--port", port.ToString(), "--user", "reports@localhost", "--password", "secret", "--out-dir", Path.Combine(_directory, "mail") })
        {
            startInfo.ArgumentList.Add(argument);
        }

        _server = Process.Start(startInfo)!;
        // This blocks until the server prints its first line; if the process exits first, ReadLine
        // returns null, the null-conditional gives null, and "!= true" throws.
        string? line = _server.StandardOutput.ReadLine();
        if (line?.StartsWith("listening") != true)
        {
            throw new InvalidOperationException($"SMTP stand-in did not start: {line} {_server.StandardError.ReadToEnd()}");
        }

        // Address and Password match the server's --user and --password, so a login with this
        // model succeeds.
        _reportEmail = new ReportEmailModel { Address = "reports@localhost", Host = "localhost", Port = port, Password = "secret" };
    }

    public void Dispose()
    {
        // Waiting for exit before deleting the folder keeps the server from still writing into it.
        _server.Kill();
        _server.WaitForExit();
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// Assert.Single fails on zero or several .eml files, since each test sends at most one
    /// message.
    /// </summary>
    private MimeMessage ReceivedMail() =>
        MimeMessage.Load(Assert.Single(Directory.GetFiles(Path.Combine(_directory, "mail"), "*.eml")));

    [Fact]
    public async Task LogsArchiveArrivesAsAttachment()
    {
        string logs = Path.Combine(_directory, "Logs");
        Directory.CreateDirectory(Path.Combine(logs, "Info"));
        File.WriteAllText(Path.Combine(logs, "Info", "2026-01-01.log"), "INFO started");
        string archive = Path.Combine(_directory, "logs.zip");
        // With includeBaseDirectory true, entries are prefixed "Logs/", which the final assertion
        // checks.
        ZipFile.CreateFromDirectory(logs, archive, CompressionLevel.Fastest, true);

        await EmailSender.Send("Logs Report", "zipped logs", "user@localhost", _reportEmail.Address, _reportEmail, _appInfo, new[] { archive });

        var mail = ReceivedMail();
        // EmailSender appends " | Name Version", so "Logs Report" becomes "Logs Report | melveVik
        // 1.0".
        Assert.Equal("Logs Report | melveVik 1.0", mail.Subject);
        Assert.Equal("user@localhost", mail.From.Mailboxes.Single().Address);
        var attachment = Assert.Single(mail.Attachments.OfType<MimePart>());
        Assert.Equal("logs.zip", attachment.FileName);
        using var content = new MemoryStream();
        // DecodeTo undoes the transfer encoding, giving the raw zip bytes.
        attachment.Content.DecodeTo(content);
        using var zip = new ZipArchive(new MemoryStream(content.ToArray()));
        // Backslashes are normalised so the entry name compares the same whatever separator the
        // zip used.
        Assert.Contains(zip.Entries, entry => entry.FullName.Replace('\\', '/') == "Logs/Info/2026-01-01.log");
    }

    [Fact]
    public async Task ExceptionReportWithoutUserAddressComesFromReportMailbox()
    {
        await EmailSender.Send("Exception", "System.Exception: boom", null, _reportEmail.Address, _reportEmail, _appInfo);

        var mail = ReceivedMail();
        Assert.Equal("reports@localhost", mail.From.Mailboxes.Single().Address);
        Assert.Equal("reports@localhost", mail.To.Mailboxes.Single().Address);
        Assert.Contains("System.Exception: boom", mail.TextBody);
    }

    [Fact]
    public async Task WrongPasswordFailsTheReport()
    {
        // The server only accepts "secret", so the login is refused.
        _reportEmail.Password = "wrong";

        await Assert.ThrowsAsync<AuthenticationException>(() =>
            EmailSender.Send("Exception", "boom", null, _reportEmail.Address, _reportEmail, _appInfo));
        // The mail folder stays empty: nothing was delivered.
        Assert.False(Directory.EnumerateFiles(Path.Combine(_directory, "mail")).Any());
    }
}

/*
 * The Logs page: picking a level lists that level's log files from the folders NLogLogger
 * publishes and shows the newest file's text; a level whose folder does not exist yet, or whose
 * folder variable is no simple layout, shows nothing.
 */
using melveVik.SharedModule.Adapters;
using melveVik.Services.Logging.NLog;
using melveVik.Shell.ViewModels;
using Microsoft.Extensions.Configuration;
using NLog;
using NLog.Layouts;
using Xunit;

namespace melveVik.Tests.Shell;

/// <summary>NLog's configuration is global, so no other test runs meanwhile.</summary>
[CollectionDefinition("NLog global configuration", DisableParallelization = true)]
public class LogsTestsCollection
{
}

[Collection("NLog global configuration")]
public class LogsTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, used as NLogLogger's base directory. Level folders such
    /// as Logs/Warn appear inside it.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), $"melveVik-logs-{Guid.NewGuid():N}");
    private readonly NLogLogger _logger;

    public LogsTests()
    {
        // Constructing NLogLogger sets NLog's global configuration, which the later tests read and
        // alter through LogManager.Configuration.
        _logger = new NLogLogger(_directory, new ConfigurationBuilder().Build());
    }

    public void Dispose()
    {
        // Clearing the global configuration lets the next test's logger install its own.
        LogManager.Configuration = null;
        // Tests that write nothing may never create the folder.
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, true);
        }
    }

    [Fact]
    public void LevelShowsItsLogFile()
    {
        _logger.Warn("disk almost full");
        // Flush makes the written line reach the file before the view model reads it.
        LogManager.Flush();
        var logs = new LogsViewModel(new CustomDialogCoordinator());

        logs.LogLevelsSelectionChangedCommand.Execute(LogLevel.Warn);

        Assert.Equal(Path.Combine(_directory, "Logs", "Warn"), Assert.Single(logs.LogFiles).DirectoryName);
        Assert.Same(logs.LogFiles[0], logs.SelectedLogFile);
        Assert.Contains("WARN disk almost full", logs.LogFileContent);
    }

    [Fact]
    public void LevelWithoutFolderShowsNothing()
    {
        // LogFileContent is preset so the test shows it is cleared, not merely left empty.
        var logs = new LogsViewModel(new CustomDialogCoordinator()) { LogFileContent = "old text" };

        logs.LogLevelsSelectionChangedCommand.Execute(LogLevel.Error);

        Assert.Empty(logs.LogFiles);
        Assert.Null(logs.SelectedLogFile);
        Assert.Equal(string.Empty, logs.LogFileContent);
    }

    [Fact]
    public void LevelWhoseFolderIsNoSimpleLayoutShowsNothing()
    {
        // Replacing ErrorDirectory with a JsonLayout gives the Error level a folder variable that
        // is not a simple layout.
        LogManager.Configuration!.Variables["ErrorDirectory"] = new JsonLayout();
        var logs = new LogsViewModel(new CustomDialogCoordinator()) { LogFileContent = "old text" };
        // Borrows the capturing context from TelegramNotificationSettingsTests, so a failure from
        // async work started by the command is recorded instead of escaping.
        var capture = new TelegramNotificationSettingsTests.FailureCapture();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(capture);
        try
        {
            logs.LogLevelsSelectionChangedCommand.Execute(LogLevel.Error);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        // A null Failure means the command dealt with the layout without letting an exception
        // escape.
        Assert.Null(capture.Failure);
        Assert.Empty(logs.LogFiles);
        Assert.Equal(string.Empty, logs.LogFileContent);
    }
}

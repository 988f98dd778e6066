/*
 * NLogLogger writes each level into the folder that the logs view finds through NLog's
 * configuration variables.
 */
using System;
using System.IO;
using System.Linq;
using melveVik.Services.Logging.NLog;
using Microsoft.Extensions.Configuration;
using NLog;
using NLog.Layouts;
using Xunit;

namespace melveVik.Tests.Logging;

public class NLogLoggerTests
{
    [Fact]
    public void Error_IsWrittenToTheErrorDirectoryReadByTheLogsView()
    {
        // A fresh folder under temp, so the single .log file found below can only come from this
        // test.
        var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var logger = new NLogLogger(directory, new ConfigurationBuilder().Build());

        logger.Error("disk is full");
        logger.Warn("slow answer");
        // Flushes buffered log writes before the files are read.
        LogManager.Flush();

        // Same lookup as LogsViewModel.GetLogLevelDirectory.
        var variables = LogManager.GetCurrentClassLogger().Factory.Configuration.Variables;
        // The variables hold layouts; Evaluate renders each one's text into the actual folder
        // path.
        var errorDirectory = SimpleLayout.Evaluate(((SimpleLayout)variables["ErrorDirectory"]).Text);
        var logsDirectory = SimpleLayout.Evaluate(((SimpleLayout)variables["LogsDirectory"]).Text);

        var errorFile = Assert.Single(new DirectoryInfo(errorDirectory).GetFiles("*.log"));
        var content = File.ReadAllText(errorFile.FullName);
        Assert.Contains("disk is full", content);
        Assert.DoesNotContain("slow answer", content);
        Assert.Equal(Path.Combine(directory, "Logs"), logsDirectory);
        Assert.StartsWith(logsDirectory, errorDirectory);

        // Clearing NLog's process-wide configuration keeps later tests from logging into this
        // folder, which is then removed.
        LogManager.Configuration = null;
        Directory.Delete(directory, true);
    }
}

/*
 * Logs through NLog. The constructor replaces NLog's global configuration: the log root is the
 * "Logs" folder inside the given directory, and each level from Info to Fatal writes one file per
 * day into its own sub-folder. The folders are published as the configuration variables
 * LogsDirectory and <Level>Directory, which the logs view reads back. An "NLog" section in the
 * application configuration is not read.
 */
using System;
using System.IO;
using melveVik.Services.Logging.Core;
using Microsoft.Extensions.Configuration;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using ILogger = melveVik.Services.Logging.Core.ILogger;

namespace melveVik.Services.Logging.NLog;

public class NLogLogger : ILogger
{
    private readonly Logger _logger;

    public NLogLogger(string directoryPath, IConfigurationRoot configuration)
    {
        var config = new LoggingConfiguration();
        config.Variables["LogsDirectory"] = new SimpleLayout(Path.Combine(directoryPath, "Logs"));

        foreach (var level in new[] { LogLevel.Info, LogLevel.Warn, LogLevel.Error, LogLevel.Fatal })
        {
            var variableName = $"{level.Name}Directory";
            config.Variables[variableName] = new SimpleLayout(Path.Combine(directoryPath, "Logs", level.Name));

            var target = new FileTarget(level.Name)
            {
                FileName = $"${{var:{variableName}}}/${{shortdate}}.log",
                Layout = "${longdate} ${level:uppercase=true} ${message}"
            };
            config.AddRule(level, level, target);
        }

        LogManager.Configuration = config;
        _logger = LogManager.GetLogger(nameof(NLogLogger));
    }

    public void Error(string message)
    {
        _logger.Error(message);
    }

    public void Warn(string message)
    {
        _logger.Warn(message);
    }

    public void Fatal(string message)
    {
        _logger.Fatal(message);
    }

    public void Exception(Exception exception)
    {
        _logger.Error(exception.Demystify().ToString());
    }
}

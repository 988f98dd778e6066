/*
 * The application's logging contract: messages by severity, and exceptions, which implementations
 * log with their demystified stack trace.
 */
using System;

namespace melveVik.Services.Logging.Core;

public interface ILogger
{
    void Error(string message);

    void Warn(string message);

    void Fatal(string message);

    void Exception(Exception exception);
}

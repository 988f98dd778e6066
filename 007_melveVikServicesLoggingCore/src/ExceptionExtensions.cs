/*
 * Makes Ben.Demystifier's readable stack traces available to every file that imports the logging
 * core, without importing System.Diagnostics.
 */
using System;

namespace melveVik.Services.Logging.Core;

public static class ExceptionExtensions
{
    public static Exception Demystify(this Exception exception)
    {
        return System.Diagnostics.ExceptionExtensions.Demystify(exception);
    }
}

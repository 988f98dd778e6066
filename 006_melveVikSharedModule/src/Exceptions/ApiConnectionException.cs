/*
 * Represents a failure of the Open API connection, keeping the causing exception as its inner
 * exception.
 */
using System;

namespace melveVik.SharedModule.Exceptions
{
    public class ApiConnectionException : Exception
    {
        public ApiConnectionException(Exception innerException) : base("Open API connection exception",
            innerException)
        {
        }
    }
}

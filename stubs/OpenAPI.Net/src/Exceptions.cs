/*
 * Stand-in for the exceptions of the OpenAPI.Net protocol library.
 */
namespace OpenAPI.Net.Exceptions
{
    /// <summary>The connection to the Open API server could not be made or was lost.</summary>
    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}

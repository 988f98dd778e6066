/*
 * Checks only that a port number lies in an inclusive range, by default IPEndPoint's 0 to 65535;
 * nothing is opened or probed.
 */
using System.Net;
using System.Net.Sockets;

namespace melveVik.MirroringModule.Utils
{
    public static class TcpPortChecker
    {
        public static bool IsValid(int port, int minimumPort = IPEndPoint.MinPort,
            int maximumPort = IPEndPoint.MaxPort)
        {
            if (port < minimumPort || port > maximumPort)
                return false;

            return true;
        }
    }
}

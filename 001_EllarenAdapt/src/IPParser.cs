using System.Net;

namespace Ellaren.Adapt
{
    /// <summary>
    /// Turns the typed address into the endpoint to connect to: the port after a colon when one
    /// is given, else the default port.
    /// </summary>
    public static class IPParser
    {
        public static IPEndPoint Parse(string address, int defaultPort)
        {
            IPEndPoint endPoint = IPEndPoint.Parse(address);
            if (endPoint.Port == 0)
            {
                endPoint.Port = defaultPort;
            }

            return endPoint;
        }
    }
}

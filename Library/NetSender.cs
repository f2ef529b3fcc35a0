/*
 * Builds a message whose first Int32 is the PackType and sends it reliably and in order. Server
 * sends go through Deliver, to one connection or, with none given, to all connections. The client
 * send always goes to its server.
 */
using Lidgren.Network;

namespace Library
{
    /// <summary>
    /// Writes the PackType as an Int32, then the value; with no connection it goes to everyone.
    /// </summary>
    public static class NetSender
    {
        public static void Send<T>(NetServer server, PackType packType, T pack, NetConnection connection = null)
        {
            NetOutgoingMessage msg = server.CreateMessage();
            msg.Write((int)packType);
            // The pack's read-write properties follow the type, so the receiver must read the
            // Int32 first and then call ReadAllProperties into a fresh instance of the same class.
            msg.WriteAllProperties(pack);
            Deliver(server, msg, connection);
        }

        public static void Send(NetServer server, PackType packType, long value, NetConnection connection = null)
        {
            NetOutgoingMessage msg = server.CreateMessage();
            msg.Write((int)packType);
            msg.Write(value);
            Deliver(server, msg, connection);
        }

        public static void Send(NetClient client, PackType packType, long value)
        {
            NetOutgoingMessage msg = client.CreateMessage();
            msg.Write((int)packType);
            msg.Write(value);
            client.SendMessage(msg, NetDeliveryMethod.ReliableOrdered);
        }

        private static void Deliver(NetServer server, NetOutgoingMessage msg, NetConnection connection)
        {
            if (connection == null)
            {
                server.SendToAll(msg, NetDeliveryMethod.ReliableOrdered);
            }
            else
            {
                server.SendMessage(msg, connection, NetDeliveryMethod.ReliableOrdered);
            }
        }
    }
}

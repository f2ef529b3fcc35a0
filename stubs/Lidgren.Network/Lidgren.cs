// Stand-in for Lidgren.Network, which no registry here serves: own code, written from what the
// game calls. Messages go over TCP, each framed as an Int32 length, a kind byte and the body; a
// reader thread per connection queues them for ReadMessage. Every delivery method is reliable
// and ordered.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Lidgren.Network
{
    public enum NetDeliveryMethod
    {
        UnreliableSequenced,
        ReliableOrdered
    }

    /// <summary>
    /// Real Lidgren has many more message types, such as warnings and errors; only these three
    /// exist here.
    /// </summary>
    public enum NetIncomingMessageType
    {
        ConnectionApproval,
        StatusChanged,
        Data
    }

    /// <summary>
    /// Real Lidgren has more states, such as Disconnecting, with other numbers; this stub only ever
    /// queues these two.
    /// </summary>
    public enum NetConnectionStatus : byte
    {
        Connected,
        Disconnected
    }

    public class NetPeerConfiguration
    {
        public int Port { get; set; }
        internal readonly HashSet<NetIncomingMessageType> enabled = new HashSet<NetIncomingMessageType>();

        /// <summary>
        /// The app identifier is ignored here; in real Lidgren, peers whose identifiers differ
        /// cannot connect.
        /// </summary>
        public NetPeerConfiguration(string appIdentifier)
        {
        }

        public void EnableMessageType(NetIncomingMessageType type)
        {
            enabled.Add(type);
        }
    }

    public class NetOutgoingMessage
    {
        internal readonly MemoryStream data = new MemoryStream();
        private readonly BinaryWriter writer;

        internal NetOutgoingMessage()
        {
            writer = new BinaryWriter(data, Encoding.UTF8);
        }

        public void Write(int value) { writer.Write(value); }
        public void Write(long value) { writer.Write(value); }
        public void Write(float value) { writer.Write(value); }
        public void Write(bool value) { writer.Write(value); }
        public void Write(byte value) { writer.Write(value); }
        public void Write(string value) { writer.Write(value ?? ""); }

        /// <summary>
        /// Writes every public read-write property, in the order of their names.
        /// </summary>
        public void WriteAllProperties(object target)
        {
            foreach (PropertyInfo property in Properties(target))
            {
                object value = property.GetValue(target);
                switch (value)
                {
                    case int i: Write(i); break;
                    case long l: Write(l); break;
                    case float f: Write(f); break;
                    case bool b: Write(b); break;
                    case byte b: Write(b); break;
                    default: Write((string)value); break;
                }
            }
        }

        internal static IEnumerable<PropertyInfo> Properties(object target)
        {
            return target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite)
                .OrderBy(p => p.Name, StringComparer.Ordinal);
        }
    }

    public class NetIncomingMessage
    {
        private readonly BinaryReader reader;

        public NetIncomingMessageType MessageType { get; }
        public NetConnection SenderConnection { get; }

        internal NetIncomingMessage(NetIncomingMessageType type, NetConnection sender, byte[] body)
        {
            MessageType = type;
            SenderConnection = sender;
            reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
        }

        public int ReadInt32() { return reader.ReadInt32(); }
        public long ReadInt64() { return reader.ReadInt64(); }
        public float ReadFloat() { return reader.ReadSingle(); }
        public bool ReadBoolean() { return reader.ReadBoolean(); }
        public byte ReadByte() { return reader.ReadByte(); }
        public string ReadString() { return reader.ReadString(); }

        /// <summary>
        /// Reads what WriteAllProperties wrote, into the same properties in the same order.
        /// </summary>
        public void ReadAllProperties(object target)
        {
            foreach (PropertyInfo property in NetOutgoingMessage.Properties(target))
            {
                Type type = property.PropertyType;
                object value;
                if (type == typeof(int)) value = ReadInt32();
                else if (type == typeof(long)) value = ReadInt64();
                else if (type == typeof(float)) value = ReadFloat();
                else if (type == typeof(bool)) value = ReadBoolean();
                else if (type == typeof(byte)) value = ReadByte();
                else value = ReadString();
                property.SetValue(target, value);
            }
        }
    }

    /// <summary>
    /// One end of a TCP connection. RemoteUniqueIdentifier is a positive long above 1, so that its
    /// negation never meets the boss's id of -1.
    /// </summary>
    public class NetConnection
    {
        internal enum Frame : byte { Hail, Approved, Data, Bye }

        private readonly NetPeer peer;
        private readonly TcpClient tcp;
        private readonly Stream stream;
        internal string reason = "Connection lost";

        public long RemoteUniqueIdentifier { get; } = Random.Shared.NextInt64(2, long.MaxValue);

        internal NetConnection(NetPeer peer, TcpClient tcp)
        {
            this.peer = peer;
            this.tcp = tcp;
            tcp.NoDelay = true;
            stream = tcp.GetStream();
        }

        public void Approve()
        {
            Send(Frame.Approved, new byte[0]);
            peer.OnApproved(this);
        }

        /// <summary>
        /// Safe from any thread; a write to a closed connection is dropped.
        /// </summary>
        internal void Send(Frame kind, byte[] body)
        {
            byte[] frame = new byte[body.Length + 5];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length + 1);
            frame[4] = (byte)kind;
            body.CopyTo(frame, 5);
            lock (stream)
            {
                try
                {
                    stream.Write(frame, 0, frame.Length);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Sends no more; the peer then closes its end, which ends this end's reader.
        /// </summary>
        internal void EndSending()
        {
            try
            {
                tcp.Client?.Shutdown(SocketShutdown.Send);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        internal void Close()
        {
            tcp.Close();
        }

        /// <summary>
        /// The reader thread: hands each frame to the peer until the connection ends.
        /// </summary>
        internal void Receive()
        {
            byte[] header = new byte[4];
            try
            {
                while (true)
                {
                    stream.ReadExactly(header, 0, 4);
                    byte[] frame = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
                    stream.ReadExactly(frame, 0, frame.Length);
                    byte[] body = frame.Skip(1).ToArray();
                    if ((Frame)frame[0] == Frame.Bye)
                    {
                        reason = new NetIncomingMessage(NetIncomingMessageType.Data, this, body).ReadString();
                    }
                    else
                    {
                        peer.OnFrame(this, (Frame)frame[0], body);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException)
            {
            }
            tcp.Close();
            peer.OnClosed(this);
        }
    }

    public abstract class NetPeer
    {
        protected readonly NetPeerConfiguration config;
        private readonly ConcurrentQueue<NetIncomingMessage> received = new ConcurrentQueue<NetIncomingMessage>();

        protected NetPeer(NetPeerConfiguration config)
        {
            this.config = config;
        }

        public NetOutgoingMessage CreateMessage()
        {
            return new NetOutgoingMessage();
        }

        /// <summary>
        /// The next message that arrived, or null when none waits.
        /// </summary>
        public NetIncomingMessage ReadMessage()
        {
            return received.TryDequeue(out NetIncomingMessage msg) ? msg : null;
        }

        protected void Enqueue(NetIncomingMessageType type, NetConnection sender, byte[] body)
        {
            received.Enqueue(new NetIncomingMessage(type, sender, body));
        }

        /// <summary>
        /// Queues a StatusChanged message: the status as a byte, then the reason.
        /// </summary>
        protected void EnqueueStatus(NetConnection sender, NetConnectionStatus status, string reason)
        {
            NetOutgoingMessage msg = CreateMessage();
            msg.Write((byte)status);
            msg.Write(reason);
            Enqueue(NetIncomingMessageType.StatusChanged, sender, msg.data.ToArray());
        }

        protected static void StartReader(NetConnection connection)
        {
            new Thread(connection.Receive) { IsBackground = true }.Start();
        }

        internal abstract void OnApproved(NetConnection connection);
        internal abstract void OnFrame(NetConnection connection, NetConnection.Frame kind, byte[] body);
        internal abstract void OnClosed(NetConnection connection);
    }

    public class NetServer : NetPeer
    {
        private readonly ConcurrentDictionary<long, NetConnection> connections = new ConcurrentDictionary<long, NetConnection>();

        public NetServer(NetPeerConfiguration config) : base(config)
        {
        }

        /// <summary>
        /// Listens on the configured port, on every address.
        /// </summary>
        public void Start()
        {
            TcpListener listener = TcpListener.Create(config.Port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    StartReader(new NetConnection(this, listener.AcceptTcpClient()));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns nothing, unlike real Lidgren, which returns a NetSendResult.
        /// </summary>
        public void SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method)
        {
            recipient.Send(NetConnection.Frame.Data, msg.data.ToArray());
        }

        public void SendToAll(NetOutgoingMessage msg, NetDeliveryMethod method)
        {
            byte[] body = msg.data.ToArray();
            foreach (NetConnection connection in connections.Values)
            {
                connection.Send(NetConnection.Frame.Data, body);
            }
        }

        internal override void OnApproved(NetConnection connection)
        {
            connections[connection.RemoteUniqueIdentifier] = connection;
            EnqueueStatus(connection, NetConnectionStatus.Connected, "");
        }

        internal override void OnFrame(NetConnection connection, NetConnection.Frame kind, byte[] body)
        {
            if (kind == NetConnection.Frame.Data)
            {
                Enqueue(NetIncomingMessageType.Data, connection, body);
            }
            else if (config.enabled.Contains(NetIncomingMessageType.ConnectionApproval))
            {
                Enqueue(NetIncomingMessageType.ConnectionApproval, connection, body);
            }
            else
            {
                connection.Approve();
            }
        }

        internal override void OnClosed(NetConnection connection)
        {
            if (connections.TryRemove(connection.RemoteUniqueIdentifier, out _))
            {
                EnqueueStatus(connection, NetConnectionStatus.Disconnected, connection.reason);
            }
        }
    }

    public class NetClient : NetPeer
    {
        private NetConnection connection;

        /// <summary>
        /// Set once the server approves the connection; null again when it ends.
        /// </summary>
        public NetConnection ServerConnection { get; private set; }

        public NetClient(NetPeerConfiguration config) : base(config)
        {
        }

        /// <summary>
        /// Empty, unlike real Lidgren, where Start binds the socket and starts the networking
        /// thread; Connect here opens its own thread instead.
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// Connects in the background and sends the hail; a failed connect queues StatusChanged
        /// Disconnected.
        /// </summary>
        public void Connect(IPEndPoint remote, NetOutgoingMessage hail)
        {
            // Returns nothing, unlike real Lidgren's Connect, which returns the NetConnection at
            // once.
            byte[] body = hail.data.ToArray();
            new Thread(() =>
            {
                TcpClient tcp = new TcpClient(remote.AddressFamily);
                try
                {
                    tcp.Connect(remote);
                }
                catch (SocketException e)
                {
                    EnqueueStatus(null, NetConnectionStatus.Disconnected, e.Message);
                    return;
                }
                connection = new NetConnection(this, tcp);
                connection.Send(NetConnection.Frame.Hail, body);
                connection.Receive();
            }) { IsBackground = true }.Start();
        }

        public void Disconnect(string reason)
        {
            NetConnection current = connection;
            if (current != null)
            {
                current.reason = reason;
                NetOutgoingMessage msg = CreateMessage();
                msg.Write(reason);
                current.Send(NetConnection.Frame.Bye, msg.data.ToArray());
                current.EndSending();
            }
        }

        /// <summary>
        /// Says goodbye and closes the connection at once, which ends its reader thread.
        /// </summary>
        public void Shutdown(string bye)
        {
            Disconnect(bye);
            connection?.Close();
        }

        public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method)
        {
            ServerConnection?.Send(NetConnection.Frame.Data, msg.data.ToArray());
        }

        internal override void OnApproved(NetConnection connection)
        {
        }

        internal override void OnFrame(NetConnection connection, NetConnection.Frame kind, byte[] body)
        {
            if (kind == NetConnection.Frame.Approved)
            {
                ServerConnection = connection;
                EnqueueStatus(connection, NetConnectionStatus.Connected, "");
            }
            else
            {
                Enqueue(NetIncomingMessageType.Data, connection, body);
            }
        }

        internal override void OnClosed(NetConnection connection)
        {
            ServerConnection = null;
            EnqueueStatus(connection, NetConnectionStatus.Disconnected, connection.reason);
        }
    }
}

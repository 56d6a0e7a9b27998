/*
 * Stand-in for Mirror, a small working replacement: messages written by Writer<T> and read by
 * Reader<T>, carried over TCP on 127.0.0.1 as [length][id][payload] frames. Sockets are read on
 * background threads; the frame loop dispatches their messages on the main thread. In host mode the
 * host's local connection and its client reach each other through the same writers and readers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public static class Writer<T> { public static Action<NetworkWriter, T> write; }
    public static class Reader<T> { public static Func<NetworkReader, T> read; }

    public static class Channels { public const int Reliable = 0; }

    public sealed class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public NetworkWriter() => writer = new BinaryWriter(stream, Encoding.UTF8);
        public void WriteUInt(uint value) => writer.Write(value);
        public void WriteInt(int value) => writer.Write(value);
        public void WriteULong(ulong value) => writer.Write(value);
        public void WriteByte(byte value) => writer.Write(value);
        public void WriteBool(bool value) => writer.Write(value);
        public void WriteDouble(double value) => writer.Write(value);
        public void WriteString(string value)
        {
            writer.Write(value != null);
            if (value != null) writer.Write(value);
        }
        internal byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public sealed class NetworkReader
    {
        private readonly BinaryReader reader;
        internal NetworkReader(byte[] data, int offset) => reader = new BinaryReader(new MemoryStream(data, offset, data.Length - offset), Encoding.UTF8);
        public uint ReadUInt() => reader.ReadUInt32();
        public int ReadInt() => reader.ReadInt32();
        public ulong ReadULong() => reader.ReadUInt64();
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBool() => reader.ReadBoolean();
        public double ReadDouble() => reader.ReadDouble();
        public string ReadString() => reader.ReadBoolean() ? reader.ReadString() : null;
    }

    /// Packs messages into frames: a stable id (FNV-1a of the type's full name), then the payload.
    internal static class Frames
    {
        internal static int Id(Type type)
        {
            uint hash = 2166136261;
            foreach (char c in type.FullName) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        internal static byte[] Pack<T>(T message)
        {
            var writer = new NetworkWriter();
            writer.WriteInt(Id(typeof(T)));
            Writer<T>.write(writer, message);
            return writer.ToArray();
        }

        internal static void Write(NetworkStream stream, byte[] frame)
        {
            lock (stream)
            {
                try
                {
                    stream.Write(BitConverter.GetBytes(frame.Length));
                    stream.Write(frame);
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// Reads frames until the socket closes, then hands on null.
        internal static void ReadLoop(NetworkStream stream, Action<byte[]> received)
        {
            try
            {
                var length = new byte[4];
                while (true)
                {
                    stream.ReadExactly(length);
                    var frame = new byte[BitConverter.ToInt32(length)];
                    stream.ReadExactly(frame);
                    received(frame);
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException) { }
            received(null);
        }
    }

    public class NetworkConnectionToClient
    {
        private static int lastId;
        public readonly int connectionId = Interlocked.Increment(ref lastId);
        public bool isAuthenticated, isReady;
        public NetworkIdentity identity;
        internal TcpClient socket;
        internal NetworkStream stream;

        /// <summary>
        /// The channelId argument is ignored, and every message goes over the same TCP stream,
        /// unlike Mirror, where the channel selects the transport's reliable or unreliable
        /// delivery.
        /// </summary>
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            byte[] frame = Frames.Pack(message);
            if (socket == null) NetworkClient.incoming.Enqueue(frame);
            else Frames.Write(stream, frame);
        }

        internal void Close() => socket?.Close();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        public uint netId;
        public NetworkConnectionToClient connectionToClient;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public uint netId => netIdentity != null ? netIdentity.netId : 0;
    }

    public static class NetworkTime
    {
        private static double offset;
        /// The host's clock; a client follows the host's time as last received plus its own elapsed time.
        public static double time => NetworkServer.active ? Time.unscaledTime : offset + Time.unscaledTime;
        internal static void Received(double hostTime) => offset = hostTime - Time.unscaledTime;
    }

    internal struct TimeMessage : NetworkMessage { internal double Time; }

    public static class NetworkServer
    {
        public static bool active { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new();
        public static NetworkConnectionToClient localConnection { get; private set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new();
        public static event Action<NetworkConnectionToClient> Disconnected;
        private static readonly Dictionary<int, (Action<NetworkConnectionToClient, NetworkReader> run, bool auth)> handlers = new();
        internal static readonly ConcurrentQueue<(NetworkConnectionToClient conn, byte[] frame)> incoming = new();
        private static TcpListener listener;
        private static uint nextNetId;

        static NetworkServer()
        {
            Writer<TimeMessage>.write = (w, m) => w.WriteDouble(m.Time);
            Reader<TimeMessage>.read = r => new TimeMessage { Time = r.ReadDouble() };
        }

        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage =>
            handlers[Frames.Id(typeof(T))] = ((conn, reader) => handler(conn, Reader<T>.read(reader)), requireAuthentication);

        public static void UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(Frames.Id(typeof(T)));

        /// Listens on 127.0.0.1 (port 0: a free port) and returns the port; the host's local connection joins at once.
        public static int Listen(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            active = true;
            localConnection = new NetworkConnectionToClient();
            connections[localConnection.connectionId] = localConnection;
            var accepting = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var conn = new NetworkConnectionToClient { socket = accepting.AcceptTcpClient() };
                        conn.socket.NoDelay = true;
                        conn.stream = conn.socket.GetStream();
                        incoming.Enqueue((conn, Array.Empty<byte>()));
                        new Thread(() => Frames.ReadLoop(conn.stream, frame => incoming.Enqueue((conn, frame))))
                            { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public static void Shutdown()
        {
            listener?.Stop();
            foreach (NetworkConnectionToClient conn in connections.Values) conn.Close();
            connections.Clear();
            spawned.Clear();
            localConnection = null;
            active = false;
        }

        /// Gives the object a netId and lists it as spawned.
        public static void Spawn(NetworkIdentity identity)
        {
            // This stub only assigns a netId and records the object locally. Mirror's Spawn also
            // sends spawn messages, so the object appears on connected clients.
            identity.netId = ++nextNetId;
            spawned[identity.netId] = identity;
        }

        internal static void Dispatch()
        {
            while (incoming.TryDequeue(out var item))
            {
                if (!active) continue;
                if (item.frame == null)
                {
                    if (connections.Remove(item.conn.connectionId)) Engine.Guard(() => Disconnected?.Invoke(item.conn));
                }
                else if (item.frame.Length == 0) connections[item.conn.connectionId] = item.conn;
                else if (connections.ContainsKey(item.conn.connectionId))
                {
                    var reader = new NetworkReader(item.frame, 4);
                    if (handlers.TryGetValue(BitConverter.ToInt32(item.frame, 0), out var handler)
                        && (item.conn.isAuthenticated || !handler.auth))
                        Engine.Guard(() => handler.run(item.conn, reader));
                }
            }
            if (!active) return;
            foreach (NetworkConnectionToClient conn in connections.Values)
                if (conn.isReady && conn.socket != null) conn.Send(new TimeMessage { Time = NetworkTime.time });
        }
    }

    public static class NetworkClient
    {
        public static bool isConnected { get; private set; }
        public static bool ready;
        public static NetworkIdentity localPlayer;
        public static Dictionary<uint, NetworkIdentity> spawned = new();
        public static event Action Disconnected;
        private static readonly Dictionary<int, Action<NetworkReader>> handlers = new();
        internal static readonly ConcurrentQueue<byte[]> incoming = new();
        private static TcpClient socket;
        private static NetworkStream stream;

        static NetworkClient() => ReplaceHandler<TimeMessage>(m => NetworkTime.Received(m.Time));

        /// <summary>
        /// The requireAuthentication flag is ignored here, so a client handler runs whatever the
        /// connection's state. Mirror's client-side handlers skip messages on an unauthenticated
        /// connection when the flag is set.
        /// </summary>
        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            handlers[Frames.Id(typeof(T))] = reader => handler(Reader<T>.read(reader));

        public static void UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(Frames.Id(typeof(T)));

        /// <summary>
        /// The channelId argument is ignored here, as in the server's Send.
        /// </summary>
        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (!isConnected) return;
            byte[] frame = Frames.Pack(message);
            if (socket == null) NetworkServer.incoming.Enqueue((NetworkServer.localConnection, frame));
            else Frames.Write(stream, frame);
        }

        /// Connects to a host on 127.0.0.1.
        public static void Connect(string address, int port)
        {
            socket = new TcpClient(address, port) { NoDelay = true };
            isConnected = true;
            var reading = stream = socket.GetStream();
            new Thread(() => Frames.ReadLoop(reading, frame => incoming.Enqueue(frame))) { IsBackground = true }.Start();
        }

        /// The host's own client: it shares the server's spawned objects.
        public static void ConnectHost()
        {
            socket = null;
            spawned = NetworkServer.spawned;
            isConnected = true;
        }

        public static void Disconnect()
        {
            socket?.Close();
            socket = null;
            isConnected = ready = false;
            localPlayer = null;
            spawned = new Dictionary<uint, NetworkIdentity>();
        }

        internal static void Dispatch()
        {
            while (incoming.TryDequeue(out byte[] frame))
            {
                if (!isConnected) continue;
                if (frame == null) { Disconnected?.Invoke(); continue; }
                if (handlers.TryGetValue(BitConverter.ToInt32(frame, 0), out var handler))
                    Engine.Guard(() => handler(new NetworkReader(frame, 4)));
            }
        }
    }

    /// The base of the game's network manager: the callbacks the manager raises as sessions start and stop.
    public class NetworkManager : MonoBehaviour
    {
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStopServer() { }
        /// <summary>
        /// This is empty in the stub, unlike Mirror, whose default OnServerDisconnect destroys the
        /// disconnecting connection's player objects.
        /// </summary>
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) { }
    }
}

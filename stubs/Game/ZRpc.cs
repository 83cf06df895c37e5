// Stand-in for the game's remote procedure calls over one connection: named calls whose arguments travel
// in a ZPackage over a TCP socket on 127.0.0.1, read back by the registered handler's parameter types.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;

public partial class ZRpc : IDisposable
{
    readonly ZSocket m_socket;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRpc(ZSocket socket) { m_socket = socket; }

    public bool IsConnected() => m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Sends a named call with its arguments to the other end.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, pkg);
        m_socket.Send(pkg);
    }

    /// <summary>Runs the calls that arrived since the last frame (on the main thread).</summary>
    public void Update()
    {
        while (m_socket.IsConnected() && m_socket.Recv() is ZPackage pkg)
        {
            if (m_functions.TryGetValue(pkg.ReadInt(), out Delegate f))
            {
                var args = new List<object> { this };
                Deserialize(f, 1, pkg, args);
                try { f.DynamicInvoke(args.ToArray()); }
                catch (TargetInvocationException e) { ZLog.Log("Exception in call: " + e.InnerException); }
            }
        }
    }

    public void Dispose() => m_socket.Close();

    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int i: pkg.Write(i); break;
                case long l: pkg.Write(l); break;
                case float f: pkg.Write(f); break;
                case double d: pkg.Write(d); break;
                case bool b: pkg.Write(b); break;
                case string s: pkg.Write(s); break;
                case ZDOID id: pkg.Write(id); break;
                case Vector3 v: pkg.Write(v); break;
                case ZPackage z: pkg.Write(z); break;
                case byte[] a: pkg.Write(a); break;
                default: throw new ArgumentException("ZRpc can't send a " + p?.GetType());
            }
        }
    }

    /// <summary>Reads the handler's parameters from <paramref name="first"/> on by their types.</summary>
    public static void Deserialize(Delegate f, int first, ZPackage pkg, List<object> args)
    {
        ParameterInfo[] ps = f.GetType().GetMethod("Invoke").GetParameters();
        for (int i = first; i < ps.Length; i++)
        {
            Type t = ps[i].ParameterType;
            args.Add(t == typeof(int) ? pkg.ReadInt() : t == typeof(long) ? pkg.ReadLong() : t == typeof(float) ? pkg.ReadSingle()
                : t == typeof(double) ? pkg.ReadDouble() : t == typeof(bool) ? pkg.ReadBool() : t == typeof(string) ? pkg.ReadString()
                : t == typeof(ZDOID) ? pkg.ReadZDOID() : t == typeof(Vector3) ? pkg.ReadVector3() : t == typeof(ZPackage) ? pkg.ReadPackage()
                : t == typeof(byte[]) ? (object)pkg.ReadByteArray() : throw new ArgumentException("ZRpc can't read a " + t));
        }
    }
}

/// <summary>Stand-in for the game's connection socket: length-prefixed packages over TCP, read on a thread of its own.</summary>
public partial class ZSocket
{
    readonly TcpClient m_client;
    readonly NetworkStream m_stream;
    readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    readonly string m_endPoint;
    volatile bool m_connected = true;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        var remote = (IPEndPoint)client.Client.RemoteEndPoint;
        m_endPoint = new IPEndPoint(remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address, remote.Port).ToString();
        new Thread(Receive) { IsBackground = true, Name = "ZSocket " + m_endPoint }.Start();
    }

    public static ZSocket Connect(string host, int port) => new ZSocket(new TcpClient(host, port));

    void Receive()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (m_connected)
            {
                int size = reader.ReadInt32();
                m_received.Enqueue(new ZPackage(reader.ReadBytes(size)));
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException) { }
        m_connected = false;
    }

    public bool IsConnected() => m_connected || !m_received.IsEmpty;
    public ZPackage Recv() => m_received.TryDequeue(out ZPackage pkg) ? pkg : null;

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        try { lock (m_stream) { m_stream.Write(BitConverter.GetBytes(data.Length)); m_stream.Write(data); } }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) { m_connected = false; }
    }

    public void Close()
    {
        m_connected = false;
        m_received.Clear();
        try { m_client.Client.Shutdown(SocketShutdown.Both); } catch (SocketException) { } catch (ObjectDisposedException) { }
        m_client.Close();
    }

    /// <summary>The other end's address and port, "127.0.0.1:2456" for a client's server.</summary>
    public string GetEndPointString() => m_endPoint;
    public string GetHostName() => m_endPoint.Substring(0, m_endPoint.LastIndexOf(':'));
}

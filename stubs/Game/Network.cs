// Stand-in for the game's network and saved object data (plain, not the game's code): a ZDO per
// placed object, its owner, and messages between this game and other players' games, delivered on
// the next frame to the handler registered under their name, while ZNet answers as the receiving
// game; lost when that game has left.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    private long _owner;
    /// <summary>Raised by each Set.</summary>
    public uint DataRevision { get; private set; }

    public ZDO(long owner) { _owner = owner; }

    public int GetInt(string key, int dflt = 0) => _values.TryGetValue(key, out object v) && v is int i ? i : dflt;
    public float GetFloat(string key, float dflt = 0f) => _values.TryGetValue(key, out object v) && v is float f ? f : dflt;
    public string GetString(string key, string dflt = "") => _values.TryGetValue(key, out object v) && v is string s ? s : dflt;
    public void Set(string key, int value) => Store(key, value);
    public void Set(string key, float value) => Store(key, value);
    public void Set(string key, string value) => Store(key, value);
    public long GetOwner() => _owner;
    public void SetOwner(long uid) { _owner = uid; }

    private void Store(string key, object value)
    {
        _values[key] = value;
        DataRevision++;
    }
}

/// <summary>A package of values in a binary encoding: written at its end, read from its start.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;
    private long _read;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream.Write(data, 0, data.Length);
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public byte[] GetArray() => _stream.ToArray();
    public void Write(int v) { _stream.Position = _stream.Length; _writer.Write(v); }
    public void Write(string v) { _stream.Position = _stream.Length; _writer.Write(v); }
    public void Write(bool v) { _stream.Position = _stream.Length; _writer.Write(v); }
    public void Write(float v) { _stream.Position = _stream.Length; _writer.Write(v); }
    public int ReadInt() => Read(_reader.ReadInt32);
    public string ReadString() => Read(_reader.ReadString);
    public bool ReadBool() => Read(_reader.ReadBoolean);
    public float ReadSingle() => Read(_reader.ReadSingle);

    private T Read<T>(Func<T> read)
    {
        _stream.Position = _read;
        T value = read();
        _read = _stream.Position;
        return value;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();

    private void Awake() { m_zdo = new ZDO(ZNet.GetUID()); }
    private void OnDestroy() { m_zdo = null; }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();
    public bool HasOwner() => m_zdo != null && m_zdo.GetOwner() != 0;
    public void ClaimOwnership() { m_zdo?.SetOwner(ZNet.GetUID()); }

    public void Register<T>(string name, Action<long, T> handler) { m_handlers[name] = handler; }
    public void Register<T1, T2>(string name, Action<long, T1, T2> handler) { m_handlers[name] = handler; }

    /// <summary>To the game that owns this object's data.</summary>
    public void InvokeRPC(string name, params object[] args) { InvokeRPC(m_zdo.GetOwner(), name, args); }

    public void InvokeRPC(long target, string name, params object[] args)
    {
        // What travels is a copy: a package is read from its start on the other side.
        object[] copy = args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray();
        ZNet.instance.Queue(target, this, name, copy);
    }

    internal void Handle(long sender, string name, object[] args)
    {
        if (!IsValid() || !m_handlers.TryGetValue(name, out Delegate handler)) return;
        handler.DynamicInvoke(new object[] { sender }.Concat(args).ToArray());
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>This game's id.</summary>
    public long m_uid = 1;
    /// <summary>Other players' games that are connected.</summary>
    public readonly HashSet<long> m_peers = new HashSet<long>();
    private long m_handlingAs;
    private List<(long to, long from, ZNetView view, string name, object[] args)> m_queue =
        new List<(long, long, ZNetView, string, object[])>();

    /// <summary>The id of the game that is running: this one, or the one a message is being
    /// handled in.</summary>
    public static long GetUID() => instance == null ? 0 : instance.m_handlingAs != 0 ? instance.m_handlingAs : instance.m_uid;

    private void Awake() { instance = this; }

    internal void Queue(long to, ZNetView view, string name, object[] args)
    {
        m_queue.Add((to, GetUID(), view, name, args));
    }

    /// <summary>Delivers what was sent before this frame.</summary>
    private void Update()
    {
        var due = m_queue;
        m_queue = new List<(long, long, ZNetView, string, object[])>();
        foreach (var m in due)
        {
            if (m.to != m_uid && !m_peers.Contains(m.to)) continue;
            m_handlingAs = m.to;
            try { m.view.Handle(m.from, m.name, m.args); }
            finally { m_handlingAs = 0; }
        }
    }
}

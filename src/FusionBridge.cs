using System.IO;
using LabFusion.Network;
using UnityEngine;

namespace Puzzlevision;

/// <summary>
/// Carries FxEvents to and from other players as Fusion mod messages.
/// </summary>
public static class FusionBridge
{
    private const string Tag = "Puzzlevision.Fx";

    /// <summary>
    /// Kind, A, B, F, F2, N and On: 1 + 12 + 12 + 4 + 4 + 1 + 1 bytes.
    /// </summary>
    private const int Size = 35;

    /// <summary>
    /// Hooks Main's sending and receiving into Fusion; called only when Fusion is loaded.
    /// </summary>
    public static void Register()
    {
        Main.SendFx = Send;
        ModMessages.Register(Tag, Receive);
    }

    private static void Send(FxEvent e)
    {
        var ms = new MemoryStream(Size);
        var w = new BinaryWriter(ms);
        w.Write((byte)e.Kind);
        Write(w, e.A);
        Write(w, e.B);
        w.Write(e.F);
        w.Write(e.F2);
        w.Write(e.N);
        w.Write(e.On);
        ModMessages.Send(Tag, ms.ToArray(), !e.Unreliable);
    }

    private static void Write(BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    /// <summary>
    /// A message too short to hold every field is dropped.
    /// </summary>
    private static void Receive(string sender, byte[] data)
    {
        if (data == null || data.Length < Size) return;
        var r = new BinaryReader(new MemoryStream(data));
        var e = new FxEvent { Kind = (FxKind)r.ReadByte(), A = Read(r), B = Read(r) };
        e.F = r.ReadSingle();
        e.F2 = r.ReadSingle();
        e.N = r.ReadByte();
        e.On = r.ReadBoolean();
        Main.ReceiveFx(sender, e);
    }

    private static Vector3 Read(BinaryReader r)
    {
        return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}

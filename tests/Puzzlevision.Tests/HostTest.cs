using System;
using System.IO;
using Host;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Puzzlevision.Tests;

/// <summary>
/// Starts the host in a fresh game folder and collects what it prints; the engine stand-in is
/// static, so tests run one at a time.
/// </summary>
public abstract class HostTest : IDisposable
{
    private readonly StringWriter _out = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private readonly string _cwd = Directory.GetCurrentDirectory();
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "pv-" + Guid.NewGuid().ToString("N"));
    protected GameHost Host;
    protected string StartLog;

    protected HostTest()
    {
        Directory.CreateDirectory(Dir);
        Directory.SetCurrentDirectory(Dir);
        Console.SetOut(_out);
        Start(false);
    }

    protected void Start(bool fusion)
    {
        int at = _out.GetStringBuilder().Length;
        Host = new GameHost(fusion);
        StartLog = _out.ToString().Substring(at);
    }

    /// <summary>Runs the commands and returns what they printed.</summary>
    protected string Do(params string[] lines)
    {
        int at = _out.GetStringBuilder().Length;
        foreach (string l in lines) Host.Run(l);
        return _out.ToString().Substring(at);
    }

    protected static GameObject Obj(string name) => GameHost.Find(name);
    protected static Rigidbody Body(string name) => Obj(name).GetComponent<Rigidbody>();
    protected static Color Colour(string name) => Obj(name).GetComponent<Renderer>().sharedMaterial.color;

    /// <summary>Steps the Remote Mode menu entry from Freeze to the mode.</summary>
    protected string Mode(RemoteMode mode) => Do("menu Remote > Remote Mode " + (int)mode);

    /// <summary>A crate 0.5 m wide in the right hand's aim, 2.45 m out.</summary>
    protected void Crate(float z = 3f) => Do(FormattableString.Invariant($"spawn Crate cube 0.25 1.3 {z}"));

    /// <summary>The rating read off the meter (it must be on): each star fills from gray to gold.</summary>
    protected static float Stars()
    {
        float sum = 0f;
        for (int i = 0; i < 5; i++) sum += (Colour("Star" + i).r - 0.5f) / 0.5f;
        return sum;
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.SetCurrentDirectory(_cwd);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

// The host example: plays MelonLoader's and the game's part. It loads the mod by its MelonInfo
// attribute, builds a small scene (floor and the player's rig), runs frames and fixed steps,
// and takes typed commands (shared/HOST.md). The tests drive the mod through this class too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Host;

public class GameHost
{
    public const float FrameTime = 1f / 60f;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private float _fixedAcc;
    private BaseController _left, _right;

    public GameHost(bool fusion)
    {
        foreach (GameObject g in GameObject.All.ToList()) g.DestroyTree();
        Physics.gravity = new Vector3(0f, -9.81f, 0f);
        Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f;
        Time.unscaledTime = 0f; Time.time = 0f; Time.frameCount = 0;
        AudioListener.volume = 1f;
        UnityEngine.Random.Rng = new System.Random(1);
        MelonPreferences.Categories.Clear();
        MelonBase.Registered.Clear();
        Page.Root = new Page { ElementName = "Root" };
        LabFusion.Network.ModMessages.Handlers.Clear();
        if (fusion) MelonBase.Registered.Add(new LabFusion.FusionMod());

        // As the loader does: the assembly's MelonInfo names the class to create.
        MelonInfoAttribute info = Assembly.Load("Puzzlevision").GetCustomAttribute<MelonInfoAttribute>();
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.Info = info;
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        MelonBase.Registered.Add(mod);
        foreach (MelonMod m in Mods) m.OnInitializeMelon();
        LoadScene();
    }

    private IEnumerable<MelonMod> Mods => MelonBase.Registered.OfType<MelonMod>().ToList();

    private void LoadScene()
    {
        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "Floor";
        floor.transform.localScale = new Vector3(100f, 1f, 100f);
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        var rig = new GameObject("RigManager");
        BoneLib.Player.RigManager = rig.AddComponent<RigManager>();
        Part(rig, "Head", new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
        Part(rig, "Pelvis", new Vector3(0f, 1f, 0f)).AddComponent<Rigidbody>();
        GameObject left = Part(rig, "LeftHand", new Vector3(-0.25f, 1.3f, 0.3f)), right = Part(rig, "RightHand", new Vector3(0.25f, 1.3f, 0.3f));
        left.AddComponent<Rigidbody>();
        right.AddComponent<Rigidbody>();
        BoneLib.Player.LeftController = _left = Part(left, "LeftController", left.transform.position).AddComponent<BaseController>();
        BoneLib.Player.RightController = _right = Part(right, "RightController", right.transform.position).AddComponent<BaseController>();
        // Every scene load reports build index 0 and the name HostScene, while MelonLoader passes
        // the loaded scene's own index and name.
        foreach (MelonMod m in Mods) m.OnSceneWasInitialized(0, "HostScene");
    }

    private static GameObject Part(GameObject parent, string name, Vector3 position)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent.transform, false);
        g.transform.position = position;
        return g;
    }

    /// <summary>One frame: fixed steps for the scaled time that passed, then OnUpdate.</summary>
    public void Frame()
    {
        Time.unscaledDeltaTime = FrameTime;
        Time.unscaledTime += FrameTime;
        float scaled = FrameTime * Time.timeScale;
        Time.time += scaled;
        Time.frameCount++;
        _fixedAcc += scaled;
        int steps = 0;
        // Catch-up here is capped by a count of fixed steps per frame, while Unity caps it by
        // Time.maximumDeltaTime.
        while (Time.fixedDeltaTime > 0f && _fixedAcc >= Time.fixedDeltaTime && steps++ < 10)
        {
            _fixedAcc -= Time.fixedDeltaTime;
            foreach (MelonMod m in Mods) m.OnFixedUpdate();
        }
        if (steps > 10) _fixedAcc = 0f;
        foreach (MelonMod m in Mods) m.OnUpdate();
        foreach (BaseController c in new[] { _left, _right }) c.PrimaryDown = c.SecondaryDown = false;
    }

    public static GameObject Find(string name) =>
        GameObject.All.Where(g => g.name == name).OrderBy(g => g.activeInHierarchy ? 0 : 1).FirstOrDefault();

    private static Vector3 Vec(string[] w, int at) =>
        new Vector3(float.Parse(w[at], Inv), float.Parse(w[at + 1], Inv), float.Parse(w[at + 2], Inv));

    /// <summary>Runs one command line; false at quit.</summary>
    public bool Run(string line)
    {
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        line = line.Trim();
        if (line.Length == 0) return true;
        Console.WriteLine("> " + line);
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (w[0])
            {
                case "quit": return false;
                case "spawn": Spawn(w); break;
                case "audio": Need(w[1]).AddComponent<AudioSource>(); break;
                case "put": Need(w[1]).transform.position = Vec(w, 2); break;
                case "push": Need(w[1]).GetComponent<Rigidbody>().velocity = Vec(w, 2); break;
                case "move": BoneLib.Player.RigManager.transform.position = Vec(w, 1); break;
                case "look": Aim(Need("Head"), Vec(w, 1)); break;
                case "point": Aim(Need(w[1] == "L" ? "LeftHand" : "RightHand"), Vec(w, 2)); break;
                case "press": Button(w, true); break;
                case "release": Button(w, false); break;
                case "tap": Button(w, true); Frame(); Button(w, false); break;
                case "menu": Menu(line.Substring(4).Trim()); break;
                case "wait":
                    for (int i = (int)Math.Round(float.Parse(w[1], Inv) / FrameTime); i > 0; i--) Frame();
                    break;
                case "show": Show(w.Length > 1 ? line.Substring(5).Trim() : null); break;
                case "reload":
                    GameObject.UnloadScene();
                    LoadScene();
                    break;
                default: Console.WriteLine("unknown command: " + w[0]); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
        {
            Console.WriteLine("bad command: " + e.Message);
        }
        return true;
    }

    private static GameObject Need(string name) => Find(name) ?? throw new ArgumentException("no object named " + name);

    private static void Aim(GameObject g, Vector3 at) => g.transform.rotation = Quaternion.LookRotation(at - g.transform.position);

    private static void Spawn(string[] w)
    {
        string kind = w[2];
        GameObject g = GameObject.CreatePrimitive(kind == "sphere" ? PrimitiveType.Sphere : kind == "cylinder" ? PrimitiveType.Cylinder : PrimitiveType.Cube);
        g.name = w[1];
        g.transform.position = Vec(w, 3);
        g.transform.localScale = Vector3.one * (w.Length > 6 ? float.Parse(w[6], Inv) : 0.5f);
        if (kind != "wall") g.AddComponent<Rigidbody>().mass = w.Length > 7 ? float.Parse(w[7], Inv) : 1f;
    }

    private void Button(string[] w, bool down)
    {
        BaseController c = w[1] == "L" ? _left : _right;
        if (w[2] == "primary") { c.PrimaryDown = down && !c.Primary; c.Primary = down; }
        else { c.SecondaryDown = down && !c.Secondary; c.Secondary = down; }
    }

    /// <summary>PATH [-] [N]: a page lists its elements; anything else is used N times.</summary>
    private static void Menu(string args)
    {
        Match m = Regex.Match(args, @"^(.*?[^>\s])?(?:\s*(-))?(?:\s+(\d+))?$");
        Element el = Page.Root.Elements.First(e => e.ElementName == "Puzzlevision");
        if (m.Groups[1].Value.Length > 0)
            foreach (string part in m.Groups[1].Value.Split('>'))
                el = Pick(el as Page ?? throw new ArgumentException(el.ElementName + " is not a page"), part.Trim());
        if (el is Page page)
        {
            Console.WriteLine("page " + page.ElementName + ":");
            foreach (Element e in page.Elements) Console.WriteLine("  " + e.ElementName + ": " + e.Value);
            return;
        }
        for (int i = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 1; i > 0; i--)
        {
            el.Use(m.Groups[2].Success);
            Console.WriteLine(el.ElementName + ": " + el.Value);
        }
    }

    /// <summary>The element of that name, or the only one it starts.</summary>
    private static Element Pick(Page page, string name)
    {
        Element exact = page.Elements.FirstOrDefault(e => string.Equals(e.ElementName, name, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        List<Element> starts = page.Elements.Where(e => e.ElementName.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (starts.Count == 1) return starts[0];
        throw new ArgumentException("no single element '" + name + "' on page " + page.ElementName);
    }

    private static void Show(string name)
    {
        if (name == null)
            Console.WriteLine(FormattableString.Invariant($"world gravity {Physics.gravity} timeScale {Time.timeScale:0.00} fixedStep {Time.fixedDeltaTime:0.000} volume {AudioListener.volume:0.00}"));
        foreach (GameObject g in GameObject.All.Where(g => name == null ? g.activeInHierarchy : g.name == name).ToList())
            Console.WriteLine(Describe(g));
    }

    public static string Describe(GameObject g)
    {
        Transform t = g.transform;
        string s = FormattableString.Invariant($"{g.name} pos {t.position} scale {t.localScale} fwd {t.forward}");
        if (!g.activeInHierarchy) s += " inactive";
        if (g.GetComponent<Rigidbody>() is Rigidbody rb)
            s += FormattableString.Invariant($" vel {rb.velocity} mass {rb.mass:0.00} kinematic {rb.isKinematic} gravity {rb.useGravity} drag {rb.drag:0.00}");
        if (g.GetComponent<Renderer>() is Renderer r)
            s += $" colour {r.sharedMaterial?.color} on {r.enabled}";
        if (g.GetComponent<Collider>() is Collider c) s += " collider " + c.enabled;
        if (g.GetComponent<AudioSource>() is AudioSource a) s += FormattableString.Invariant($" mute {a.mute} volume {a.volume:0.00}");
        if (g.GetComponent<Light>() is Light l)
            s += FormattableString.Invariant($" light {l.type} intensity {l.intensity:0.00} angle {l.spotAngle:0.00} range {l.range:0.00}");
        if (g.GetComponent<TextMesh>() is TextMesh tm) s += " text \"" + tm.text + "\"";
        return s;
    }
}

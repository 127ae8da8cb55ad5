// The host's part, as MelonLoader and the game would do it: finds the mod by its MelonInfo, applies its
// Harmony patches, starts it, loads levels with the player's rig, runs frames, and plays the player's
// headset and controllers from lines of text. The tests drive the mod through this same class.
using System.Globalization;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace GravityGloves.Example;

/// <summary>
/// The host does nothing until Start has run: Mod stays null, and Head, Controllers and Hands are
/// filled only when LoadLevel builds a rig. After that, Do turns a line of text into a pose, a menu
/// change or a number of frames, and State reports what those frames produced.
/// </summary>
public sealed class GameHost
{
    /// <summary>
    /// A frame is 1/90 s, so Run(1) runs 90 frames.
    /// </summary>
    public const float FrameTime = 1f / 90f;

    /// <summary>
    /// This flag is static so that hosts started one after another in the same process patch the
    /// assembly only once, instead of having PatchAll apply every patch again.
    /// </summary>
    private static bool _patched;

    private readonly TextWriter _out;
    /// <summary>
    /// This counts the levels loaded so far, which gives the names "Level 1", "Level 2" and so on.
    /// </summary>
    private int _level;
    /// <summary>Time run since the last physics step.</summary>
    private float _physicsDue;
    /// <summary>
    /// This is a speed in metres per second, set by "walk" and kept until the next "walk" changes
    /// it. Frame moves the VR root by it on each frame.
    /// </summary>
    private Vector3 _walk;

    public GameHost(TextWriter output) => _out = output;

    public MelonMod Mod { get; private set; }

    /// <summary>The rig's parts, rebuilt with each level.</summary>
    public Transform Head { get; private set; }

    /// <summary>
    /// Index 0 is the left controller and index 1 the right one, the same order that Side and
    /// SideName use.
    /// </summary>
    public BaseController[] Controllers { get; } = new BaseController[2];

    public Hand[] Hands { get; } = new Hand[2];

    /// <summary>MelonLoader's start, then the first level.</summary>
    public void Start()
    {
        Assembly assembly = Assembly.Load("GravityGloves");
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        // The patches go in before the mod is created, so they are active from the mod's first
        // call.
        if (!_patched) new HarmonyLib.Harmony(info.Name).PatchAll(assembly);
        _patched = true;
        // The shaders are made before OnInitializeMelon, so that materials the mod creates while
        // it initialises can find them.
        MakeShaders();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mod.OnInitializeMelon();
        MelonPreferences.Save();
        // The first level comes last, so the mod has already initialised when Hooking fires the
        // level-loaded event.
        LoadLevel();
    }

    /// <summary>The game's level load: the old level goes, its crates are unloaded, a new rig is built.</summary>
    public void LoadLevel()
    {
        // The counter goes up before the name is built, so the first load is "Level 1".
        _level++;
        string name = "Level " + _level;
        SceneManager.LoadScene(name);
        foreach (Crate crate in AssetWarehouse.Instance.LoadedCrates) AssetWarehouse.Instance.UnloadCrateAsset(crate, false);
        // The rig is built before LevelLoaded fires, so handlers reach the new rig through
        // BoneLib's Player.
        BuildRig();
        Hooking.LevelLoaded(name);
    }

    /// <summary>Frames for this long: physics steps as they fall due, then the mod's update.</summary>
    public void Run(float seconds)
    {
        // The frame count is seconds / FrameTime, rounded and at least 1. Run(0.5) runs 45 frames,
        // and Run(0) still runs one.
        for (int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)); frames > 0; frames--) Frame();
    }

    public void Frame()
    {
        Time.unscaledDeltaTime = FrameTime;
        Time.unscaledTime += FrameTime;
        Time.time += FrameTime;
        // This is a fixed-step accumulator. Any remainder carries over to the next frame. For
        // example, with a fixedDeltaTime of 0.02 s, the first frame (0.0111 s) runs no step, and
        // the second frame (0.0222 s) runs one step and leaves 0.0022 s.
        for (_physicsDue += FrameTime; _physicsDue >= Time.fixedDeltaTime; _physicsDue -= Time.fixedDeltaTime)
        {
            // The mod's fixed update runs before each physics step, so it sees the state from
            // before that step.
            Mod.OnFixedUpdate();
            Physics.Simulate(Time.fixedDeltaTime);
        }
        Transform vrRoot = Player.ControllerRig?.vrRoot;
        // The head and the controllers are children of the VR root, so walking moves all of them
        // together.
        if (vrRoot != null) vrRoot.position += _walk * FrameTime;
        // The hands follow the controllers after the walk and before the mod's update, so OnUpdate
        // sees this frame's final poses.
        FollowControllers();
        Mod.OnUpdate();
    }

    /// <summary>One line of input; false when it isn't understood.</summary>
    public bool Do(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank line or a line that starts with '#' counts as understood and does nothing.
        if (words.Length == 0 || words[0].StartsWith('#')) return true;
        // This is everything after the first word, with its inner spaces kept. For example, "set
        // Max range (m) = 20" gives "Max range (m) = 20", which Set and Element need whole.
        string rest = line.Trim()[words[0].Length..].Trim();
        // Only an unknown first word returns false. A known word with missing or unparsable
        // arguments throws instead.
        switch (words[0])
        {
            case "prop": Put(words); break;
            case "wall": Wall(words); break;
            case "head": Pose(Head, words, 1); break;
            // "hand" moves the controller, not the physics hand. The hand catches up on the next
            // frame through FollowControllers.
            case "hand": Pose(Controllers[Side(words[1])].transform, words, 2); break;
            // Grip and trigger values stay as set until another line changes them.
            case "grip": Controllers[Side(words[1])].GripAxis = Number(words[2]); break;
            case "trigger": Controllers[Side(words[1])].TriggerAxis = Number(words[2]); break;
            case "turn": Turn(Side(words[1]), Number(words[2]), Number(words[3])); break;
            case "walk": _walk = new Vector3(Number(words[1]), 0f, Number(words[2])); break;
            case "grab": Grab(Hands[Side(words[1])], Find(words[2])); break;
            case "letgo": Hands[Side(words[1])].DetachObject(); break;
            case "forcepull": ForcePull(Hands[Side(words[1])], Find(words[2])); break;
            case "set": Set(rest); break;
            case "press": Element<FunctionElement>(rest).Press(); break;
            case "level": LoadLevel(); break;
            case "error": Application.Log(rest, "at the game's own code", LogType.Error); break;
            // "wait" runs the frames first and then writes the state to this host's output.
            case "wait":
                Run(Number(words[1]));
                _out.Write(State());
                break;
            default: return false;
        }
        return true;
    }

    /// <summary>Every prop's place, speed, state and glow; each hand's beam; what plays; the last haptics.</summary>
    public string State()
    {
        var text = new StringBuilder($"t = {Time.time:0.00} s\n");
        foreach (MarrowEntity entity in Entities())
        {
            Rigidbody body = entity.GetComponent<Rigidbody>();
            // The left hand is checked first, so if both hands report the entity, "left hand" is
            // printed.
            string holder = Hands[0] != null && Holds(Hands[0], entity) ? "left hand" : Hands[1] != null && Holds(Hands[1], entity) ? "right hand" : "no hand";
            text.Append($"prop {entity.name}: at {entity.transform.position}, speed {body.velocity.magnitude:0.00}, "
                + $"{(entity.gameObject.activeInHierarchy ? "active" : "inactive")}, held by {holder}"
                + $"{(Glow(entity) is { } glow ? ", glowing " + Text(GlowColour(glow.sharedMaterial)) : "")}\n");
        }
        for (int side = 0; side < 2; side++)
        {
            LineRenderer beam = Beam(side);
            text.Append($"{SideName(side)} beam: {(beam == null ? "none" : $"{beam.GetPosition(0)} to "
                + $"{beam.GetPosition(beam.positionCount - 1)}, {Text(beam.colorGradient.colorKeys[0].color)}")}\n");
        }
        // Every AudioSource counts here, including the one-shot sources that Audio.PlayAtPoint
        // leaves behind.
        var playing = Every<AudioSource>().Where(s => s.isPlaying).Select(s => s.clip.name).ToList();
        text.Append($"playing: {(playing.Count > 0 ? string.Join(", ", playing) : "nothing")}\n");
        for (int side = 0; side < 2; side++)
        {
            // Controllers is read without a null check, so State needs a rig that has already been
            // built.
            var pulse = Controllers[side].haptor.LastPulse;
            text.Append($"{SideName(side)} haptic: {(pulse is { } p ? $"{p.duration:0.000} s at {p.frequency:0} Hz, {p.amplitude:0.00} (t = {p.time:0.00} s)" : "none")}\n");
        }
        return text.ToString();
    }

    /// <summary>Every live object of a kind, as the engine finds them.</summary>
    public static List<T> Every<T>() where T : Object
        => Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>()).Select(o => o.TryCast<T>()).Where(o => o != null).ToList();

    public static IEnumerable<MarrowEntity> Entities() => Every<MarrowEntity>();

    public static MarrowEntity Find(string name)
        => Entities().OrderBy(e => e.gameObject.activeInHierarchy ? 0 : 1).FirstOrDefault(e => e.name == name)
            ?? throw new ArgumentException("no prop is called " + name);

    public static bool Holds(Hand hand, MarrowEntity entity)
    {
        GameObject held = Player.GetObjectInHand(hand);
        // The held body is mapped up to its entity, so holding any child of a prop counts as
        // holding the prop.
        return held != null && held.GetComponentInParent<MarrowEntity>() == entity;
    }

    public static bool Glows(MarrowEntity entity) => Glow(entity) != null;

    /// <summary>The glow drawn over the prop, if it glows.</summary>
    public static Renderer Glow(MarrowEntity entity)
        => entity.gameObject.GetComponentsInChildren<Renderer>().FirstOrDefault(r => r.enabled && r.gameObject.name == "Gravity Gloves Glow");

    /// <summary>The colour a glow was drawn with, from whichever colour property its shader has.</summary>
    private static Color GlowColour(Material material)
        => material.GetColor(new[] { "_BaseColor", "_HologramColor" }.FirstOrDefault(material.HasProperty) ?? "_Color");

    private static string Text(Color c) => $"colour ({c.r:0.00}, {c.g:0.00}, {c.b:0.00}, {c.a:0.00})";

    /// <summary>The beam drawn nearest this hand, if one shows.</summary>
    public LineRenderer Beam(int side)
    {
        // This is the distance from the beam's first point to a given palm. It needs both Hands to
        // be set.
        float From(LineRenderer line, int hand)
            => Vector3.Distance(line.GetPosition(0), Hands[hand].palmPositionTransform.position);
        return Every<LineRenderer>()
            .Where(l => l.name == "Gravity Gloves Beam Core" && l.enabled && l.gameObject.activeInHierarchy && l.positionCount > 1)
            .Where(l => From(l, side) < From(l, 1 - side))
            .OrderBy(l => From(l, side))
            .FirstOrDefault();
    }

    /// <summary>The menu element with this name on the mod's latest page tree.</summary>
    public static T Element<T>(string name) where T : Element
    {
        // Last picks the most recently added page with this name if the mod has created more than
        // one.
        Page root = Page.Root.Pages.Last(p => p.Name == "Gravity Gloves");
        // Pages are searched root first and then depth-first, and the first element with a
        // matching name and type wins.
        return All(root).SelectMany(p => p.Elements).OfType<T>().FirstOrDefault(e => e.Name == name)
            ?? throw new ArgumentException("no menu element is called " + name);
    }

    /// <summary>
    /// Prepend puts each page before its descendants, which gives a pre-order walk.
    /// </summary>
    public static IEnumerable<Page> All(Page page) => page.Pages.SelectMany(All).Prepend(page);

    /// <summary>"set Max range (m) = 20": a player's change in the menu.</summary>
    private static void Set(string change)
    {
        // Splitting at the last '=' lets the name itself contain '='. For example, "a = b = 3"
        // gives the name "a = b" and the value "3". A line with no '=' makes at -1, and the slice
        // throws.
        int at = change.LastIndexOf('=');
        string name = change[..at].Trim();
        string value = change[(at + 1)..].Trim();
        // Change clamps numbers and runs the element's callback, just as a player's change would.
        // An element of any other kind, such as a FunctionElement, matches no case and is left
        // alone.
        switch (Element<Element>(name))
        {
            case BoolElement e: e.Change(bool.Parse(value)); break;
            case IntElement e: e.Change(int.Parse(value, CultureInfo.InvariantCulture)); break;
            case FloatElement e: e.Change(Number(value)); break;
            // The enum type comes from the element's current value, and the parse ignores case.
            case EnumElement e: e.Change((Enum)Enum.Parse(e.Value.GetType(), value, true)); break;
        }
    }

    /// <summary>"prop crate 0 1 3 mass=5 size=0.4 grip=box ammo gun barcode=Crate.Wood": one object of the game.</summary>
    private static void Put(string[] words)
    {
        // Every word from the sixth on is a key, with an optional "=value". A bare word such as
        // "ammo" maps to "". A repeated key makes ToDictionary throw.
        var options = words.Skip(5).Select(w => w.Split('=')).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
        var place = new Vector3(Number(words[2]), Number(words[3]), Number(words[4]));
        GameObject Make() => MakeProp(words[1], options);
        // Without a barcode, the prop is built in place. With one, the crate is added only the
        // first time that barcode is seen, so a later prop with the same barcode is built from the
        // first prop's options.
        if (!options.TryGetValue("barcode", out string barcode))
        {
            Make().transform.position = place;
            return;
        }
        if (AssetWarehouse.Instance.GetCrate(barcode) == null) AssetWarehouse.Instance.AddCrate(new SpawnableCrate(barcode, Make));
        HelperMethods.SpawnCrate(barcode, place, Quaternion.identity, Vector3.one, true, null, null);
    }

    /// <summary>"wall 0 1.7 1.7 1 0.1 1.5": a piece of the level (no body), a box that wide, high and deep.</summary>
    private static void Wall(string[] words)
    {
        var wall = new GameObject("wall");
        // Words 1 to 3 give the centre and words 4 to 6 give the size. The wall has no Rigidbody,
        // so the physics engine treats it as fixed.
        wall.transform.position = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
        wall.AddComponent<BoxCollider>().size = new Vector3(Number(words[4]), Number(words[5]), Number(words[6]));
    }

    private static GameObject MakeProp(string name, Dictionary<string, string> options)
    {
        // The defaults are a 0.2 m cube and a mass of 1.
        float size = options.TryGetValue("size", out string s) ? Number(s) : 0.2f;
        var root = new GameObject(name) { layer = 10 };
        root.AddComponent<MarrowEntity>();
        Rigidbody body = root.AddComponent<Rigidbody>();
        body.mass = options.TryGetValue("mass", out string m) ? Number(m) : 1f;
        root.AddComponent<MarrowBody>();
        // The collider and the mesh share one size, so the drawn cube matches the shape that
        // physics uses.
        root.AddComponent<BoxCollider>().size = Vector3.one * size;
        root.AddComponent<MeshFilter>().sharedMesh = Cube(size);
        root.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")) };
        root.AddComponent<InteractableHost>();
        // Any grip name other than cylinder, sphere, target or none gives a BoxGrip. With "none",
        // the prop has no Grip and no ForcePullGrip, so "grab" and "forcepull" can't use it.
        string grip = options.GetValueOrDefault("grip", "box");
        if (grip != "none")
        {
            Grip made = grip switch
            {
                "cylinder" => root.AddComponent<CylinderGrip>(),
                "sphere" => root.AddComponent<SphereGrip>(),
                "target" => root.AddComponent<TargetGrip>(),
                _ => root.AddComponent<BoxGrip>(),
            };
            // The grip takes the box collider, and the ForcePullGrip is tied to that same grip.
            made.gripColliders = new[] { root.GetComponent<Collider>() };
            root.AddComponent<ForcePullGrip>()._grip = made;
        }
        // Only the key matters here; any value after "ammo" is ignored.
        if (options.ContainsKey("ammo")) root.AddComponent<AmmoPickup>();
        if (options.TryGetValue("gun", out string gun))
        {
            root.AddComponent<Gun>();
            // Only gun=spawn adds a SpawnGun with a screen, and any other value gives a plain Gun.
            if (gun == "spawn") root.AddComponent<SpawnGun>()._spawnGunUISpawnable = new Spawnable(ScreenCrate());
        }
        // The body starts asleep, so it stays where it was placed until something wakes it.
        body.Sleep();
        return root;
    }

    /// <summary>The spawn gun's screen, a hologram; spawned with the first spawn gun.</summary>
    private static SpawnableCrate ScreenCrate()
    {
        const string barcode = "SLZ.SpawnGun.Screen";
        SpawnableCrate crate = AssetWarehouse.Instance.GetCrate(barcode);
        // After the first call, the existing crate is returned, so only the first spawn gun spawns
        // a screen, at the origin.
        if (crate != null) return crate;
        crate = new SpawnableCrate(barcode, () =>
        {
            var screen = new GameObject("Spawn Gun Screen");
            screen.AddComponent<SpawnGunUI>();
            screen.AddComponent<MeshFilter>().sharedMesh = Cube(0.1f);
            screen.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Hologram()) };
            return screen;
        });
        AssetWarehouse.Instance.AddCrate(crate);
        HelperMethods.SpawnCrate(barcode, Vector3.zero, Quaternion.identity, Vector3.one, true, null, null);
        return crate;
    }

    private static Shader Hologram()
        => Shader.Find("SLZ/Hologram Depth fade") ?? new Shader("SLZ/Hologram Depth fade",
            ("_HologramColor", ShaderPropertyType.Color), ("_HologramEdgeColor", ShaderPropertyType.Color));

    /// <summary>The shaders the game ships with, for the mod's materials to be made from.</summary>
    private static void MakeShaders()
    {
        // If this shader already exists, the whole set was made by an earlier Start, so nothing is
        // made again.
        if (Shader.Find("Hidden/Internal-Colored") != null) return;
        // These blend, depth and cull properties are shared by the first two shaders.
        var blend = new[] { ("_SrcBlend", ShaderPropertyType.Float), ("_DstBlend", ShaderPropertyType.Float),
            ("_ZWrite", ShaderPropertyType.Float), ("_Cull", ShaderPropertyType.Float) };
        Keep(new Shader("Hidden/Internal-Colored", blend.Append(("_Color", ShaderPropertyType.Color))
            .Append(("_ZTest", ShaderPropertyType.Float)).ToArray()));
        Keep(new Shader("Universal Render Pipeline/Particles/Unlit", blend.Append(("_BaseColor", ShaderPropertyType.Color))
            .Append(("_BaseMap", ShaderPropertyType.Texture)).Append(("_Surface", ShaderPropertyType.Float))
            .Append(("_Blend", ShaderPropertyType.Float)).ToArray()));
        Keep(new Shader("Universal Render Pipeline/Lit", ("_BaseColor", ShaderPropertyType.Color)));
    }

    /// <summary>
    /// DontDestroyOnLoad keeps the shaders through LoadLevel's scene changes.
    /// </summary>
    private static void Keep(Object asset) => Object.DontDestroyOnLoad(asset);

    private static Mesh Cube(float size)
    {
        float h = size / 2;
        var corners = new Vector3[8];
        // Bits 0, 1 and 2 of i choose the sign of x, y and z. For example, i = 5 (binary 101)
        // gives (+h, -h, +h), and a size of 0.2 puts every corner 0.1 from the centre.
        for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -h : h, (i & 2) == 0 ? -h : h, (i & 4) == 0 ? -h : h);
        // The 36 indices make 12 triangles, two for each face.
        return new Mesh
        {
            vertices = corners,
            triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 },
        };
    }

    /// <summary>The player for this level: rig manager, controller rig with the headset and controllers,
    /// physics rig with the hands (palms, bodies, wrist joints to the forearms, elbows), and the avatar.</summary>
    private void BuildRig()
    {
        var player = new GameObject("Player");
        RigManager rig = player.AddComponent<RigManager>();
        rig.avatar = Child(player, "Avatar").AddComponent<Il2CppSLZ.VRMK.Avatar>();
        GameObject controllers = Child(player, "ControllerRig");
        OpenControllerRig controllerRig = controllers.AddComponent<OpenControllerRig>();
        rig.controllerRig = controllerRig;
        controllerRig.vrRoot = Child(controllers, "VR Root").transform;
        Head = controllerRig.headset = Child(controllerRig.vrRoot.gameObject, "Head").transform;
        // The head starts at 1.7 m and the body at 1.2 m. The left controller sits at x = -0.2 and
        // the right at x = +0.2, both 0.35 m ahead.
        Head.position = new Vector3(0f, 1.7f, 0f);
        GameObject physics = Child(player, "PhysicsRig");
        PhysicsRig physicsRig = rig.physicsRig = physics.AddComponent<PhysicsRig>();
        Child(physics, "Body").AddComponent<BoxCollider>().size = new Vector3(0.35f, 0.7f, 0.25f);
        physicsRig.transform.Find("Body").position = new Vector3(0f, 1.2f, 0f);
        for (int side = 0; side < 2; side++)
        {
            string name = SideName(side);
            BaseController controller = Child(controllerRig.vrRoot.gameObject, name + " Controller").AddComponent<BaseController>();
            controller.transform.position = new Vector3(side == 0 ? -0.2f : 0.2f, 1.2f, 0.35f);
            Controllers[side] = controller;
            if (side == 0) controllerRig.leftController = controller;
            else controllerRig.rightController = controller;

            GameObject forearm = Child(physics, name + " Forearm");
            Rigidbody forearmBody = Kinematic(forearm);
            Transform elbow = Child(forearm, name + " Elbow").transform;
            // The elbow sits 0.13 m behind the forearm's origin, along its local z axis.
            elbow.localPosition = new Vector3(0f, 0f, -0.13f);
            if (side == 0) physicsRig.m_elbowLf = elbow;
            else physicsRig.m_elbowRt = elbow;

            GameObject handObject = Child(physics, name + " Hand");
            Hand hand = handObject.AddComponent<Hand>();
            hand.rb = Kinematic(handObject);
            hand.Controller = controller;
            handObject.AddComponent<InventoryHand>();
            hand.palmPositionTransform = Child(handObject, "Palm").transform;
            hand.palmPositionTransform.localPosition = new Vector3(0f, -0.02f, 0.05f);
            Hands[side] = hand;
            if (side == 0) physicsRig.leftHand = hand;
            else physicsRig.rightHand = hand;
            // This places the new hand and forearm at the controller before the wrist joint links
            // them.
            FollowControllers();
            Joint wrist = handObject.AddComponent<Joint>();
            wrist.anchor = new Vector3(0f, 0f, -0.03f);
            wrist.connectedBody = forearmBody;
        }
    }

    /// <summary>The physics hands and forearms go where the controllers are.</summary>
    private void FollowControllers()
    {
        for (int side = 0; side < 2; side++)
        {
            // Sides without a hand or a controller are skipped, such as the right side while the
            // left side is still being built.
            if (Hands[side] == null || Controllers[side] == null) continue;
            Transform controller = Controllers[side].transform;
            Hands[side].transform.SetPositionAndRotation(controller.position, controller.rotation);
            // The forearm is found by name as a sibling of the hand, so both must stay under the
            // same parent with these names. It sits 0.16 m behind the controller.
            Transform forearm = Hands[side].transform.parent.Find(SideName(side) + " Forearm");
            forearm.SetPositionAndRotation(controller.position - controller.forward * 0.16f, controller.rotation);
        }
    }

    private static GameObject Child(GameObject parent, string name)
    {
        // worldPositionStays is false, so the child keeps local zeros under its parent.
        var child = new GameObject(name) { layer = 8 };
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static Rigidbody Kinematic(GameObject part)
    {
        Rigidbody body = part.AddComponent<Rigidbody>();
        body.isKinematic = true;
        // Each part gets an 8 x 8 x 12 cm box. Because the body is kinematic, the part is moved by
        // code rather than by forces.
        part.AddComponent<BoxCollider>().size = new Vector3(0.08f, 0.08f, 0.12f);
        return body;
    }

    /// <summary>"hand right 0.2 1.2 0.4 [yaw] [pitch]": a place and, optionally, where it points.</summary>
    private static void Pose(Transform part, string[] words, int at)
    {
        // The words from at to at + 2 are x, y and z. The next word is yaw and the one after is
        // pitch, so a pitch can't be given without a yaw. For example, "head 0 1.7 0 90" turns the
        // head to yaw 90 with no pitch.
        part.position = new Vector3(Number(words[at]), Number(words[at + 1]), Number(words[at + 2]));
        if (words.Length > at + 3)
            part.rotation = Quaternion.Euler(words.Length > at + 4 ? Number(words[at + 4]) : 0f, Number(words[at + 3]), 0f);
    }

    /// <summary>A wrist turned up by an angle over a time, frame by frame: a flick.</summary>
    private void Turn(int side, float degrees, float seconds)
    {
        Transform controller = Controllers[side].transform;
        // The frame count is rounded the same way as in Run. For example, 90 degrees over 0.1 s
        // gives 9 frames of 10 degrees each.
        int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime));
        for (int i = 0; i < frames; i++)
        {
            // Multiplying on the right turns the controller about its own x axis, and a negative
            // angle tips it upward.
            controller.rotation = controller.rotation * Quaternion.AngleAxis(-degrees / frames, Vector3.right);
            Frame();
        }
    }

    /// <summary>The game's own grab: the hand takes the prop by its grip, right where the hand is.</summary>
    private static void Grab(Hand hand, MarrowEntity prop)
    {
        Grip grip = prop.GetComponentInChildren<Grip>();
        Rigidbody body = grip.GetComponentInParent<Rigidbody>();
        // The body moves so that the grip keeps its offset from the body while landing at the
        // palm, 5 cm along the hand's forward.
        body.transform.position = hand.palmPositionTransform.position + (body.position - grip.transform.position)
            + hand.transform.forward * 0.05f;
        // Hover begins first, then the hand records the grip as its hover target, and only then is
        // the grab confirmed.
        grip.OnHandHoverBegin(hand, true);
        hand._mHoveringReceiver = grip;
        grip.OnGrabConfirm(hand, true);
    }

    /// <summary>The game's own force pull: the hand hovers the prop's force-pull grip from afar, then pulls.</summary>
    private static void ForcePull(Hand hand, MarrowEntity prop)
    {
        ForcePullGrip grip = prop.GetComponentInChildren<ForcePullGrip>();
        // A far hover update comes before Pull, in the same order as a player reaching out and
        // then pulling.
        grip.OnFarHandHoverUpdate(hand);
        grip.Pull(hand);
    }

    /// <summary>
    /// Only lower-case "left" and "right" are accepted, and any other word throws.
    /// </summary>
    private static int Side(string word) => word switch
    {
        "left" => 0,
        "right" => 1,
        _ => throw new ArgumentException("a hand is left or right, not " + word),
    };

    private static string SideName(int side) => side == 0 ? "Left" : "Right";

    /// <summary>
    /// The invariant culture parses "0.5" the same way whatever the machine's locale is.
    /// </summary>
    private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
}

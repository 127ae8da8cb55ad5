/*
 * Sparks keeps up to 256 particles in a static array, with the live ones packed at the front and
 * `_count` saying how many there are. The emitters append to the end of that run, and `Update`
 * ages the particles, compacts the survivors in place and then calls `Draw`. `Draw` writes four
 * vertices and four colours for each live particle into arrays shared with a single mesh, whose
 * UVs and triangles `EnsureCreated` builds once. If creating the material or the mesh fails,
 * `_unavailable` is set and every later draw returns early.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Random = System.Random;

namespace GravityGloves;

/// <summary>
/// The tiny particles that show where the beam runs.
///
/// They're drawn as one mesh of camera-facing quads, so it's one draw whatever the count.
/// Movement runs on unscaled time.
/// </summary>
internal static class Sparks
{
    /// <summary>
    /// This is a struct, so `Update` and `Draw` copy each particle, work on the copy and write it
    /// back when needed.
    /// </summary>
    private struct Particle
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Age;
        public float Life;
        public float StartSize;
        public float EndSize;
        public float Drag;
        public Color Color;
    }

    /// <summary>
    /// The mesh reserves four vertices and six indices for every slot, which is 1024 vertices and
    /// 1536 indices in all.
    /// </summary>
    private const int MaxParticles  = 256;
    private const float LineRate    = 40f; // Particles per second, before the user's setting
                                           // and the beam's state scale it down

    private static readonly Particle[] Particles = new Particle[MaxParticles];
    private static readonly Random Rng = new();

    /// <summary>
    /// `_count` is the number of live particles, held in slots 0 to `_count` - 1. `_drawn` is how
    /// many slots the mesh filled last time, so `Draw` knows which ones to blank.
    /// </summary>
    private static int _count;
    private static int _drawn;

    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> _vertices;
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color>   _colors;
    private static Mesh?          _mesh;
    private static MeshRenderer?  _renderer;
    private static bool           _unavailable;
    /// <summary>
    /// Worked example: with the setting at 50, `scale` is 0.5. A locked beam at full squeeze then
    /// gives 40 × 0.5 × 1 = 20 sparks per second, and an unlocked beam gives 40 × 0.5 × 0.25 = 5. A
    /// setting of 0 or below gives 0.
    /// </summary>
    public static float LineSparkRate(bool locked, float squeeze)
    {
        float scale = Settings.Sparks.Value / 100f;
        return scale <= 0 ? 0 : LineRate * scale * (locked ? 0.35f + 0.65f * squeeze : 0.25f);
    }

    /// <summary>A spark in the beam, drifting towards the hand with a little scatter.</summary>
    public static void EmitAlongLine(Vector3 position, Vector3 towardHand, Color color)
    {
        // The speed along `towardHand` is 0.4 to 1.2 times its length, plus a scatter of 0.12 in a
        // random direction.
        var velocity = towardHand * Range(0.4f, 1.2f) + RandomDirection() * 0.12f;
        // Each of these sparks lives 0.25 to 0.5 seconds and shrinks to 0.004, and a drag of 1.5
        // slows it as it goes.
        Emit(position, velocity, Range(0.25f, 0.5f), Range(0.012f, 0.022f), 0.004f, 1.5f, color);
    }

    /// <summary>A spark that rides from one point towards another over a known time, until it gets there.</summary>
    public static void Toward(Vector3 from, Vector3 to, float time, Color color)
    {
        // The floor keeps the division finite when `time` is zero or negative. With no drag, the
        // spark moves in a straight line at a steady speed and reaches `to` just as its age
        // reaches its life.
        time = Mathf.Max(time, 0.05f);
        Emit(from, (to - from) / time, time, Range(0.008f, 0.014f), 0.002f, 0, color);
    }

    /// <summary>Advances what's in the air, and draws it.</summary>
    public static void Update(Vector3 eye)
    {
        // The method only stops early when nothing is live and nothing was drawn. After the last
        // spark dies, `_drawn` is still above zero, so one more `Draw` blanks the old slots and
        // turns the renderer off.
        if (_count == 0 && _drawn == 0)
        {
            return;
        }

        float dt = Time.unscaledDeltaTime;
        int alive = 0;

        // Survivors are copied down to index `alive`, which is never past `i`, so no slot is
        // overwritten before it has been read, and the order is kept.
        for (int i = 0; i < _count; i++)
        {
            var p = Particles[i];
            p.Age += dt;

            if (p.Age >= p.Life)
            {
                continue;
            }

            // The decay is exponential, so it doesn't depend on the frame rate. A drag of 1.5
            // halves the speed about every 0.46 seconds.
            p.Velocity *= Mathf.Exp(-p.Drag * dt);
            p.Position += p.Velocity * dt;
            Particles[alive++] = p;
        }

        _count = alive;
        Draw(eye);
    }

    /// <summary>A value between 0 and 1.</summary>
    public static float RandomValue()
        => (float)Rng.NextDouble();

    /// <summary>Puts everything out.</summary>
    public static void Clear()
    {
        _count = 0;

        if (_renderer != null)
        {
            _renderer.enabled = false;
        }
    }

    private static void Emit(Vector3 position, Vector3 velocity, float life,
        float startSize, float endSize, float drag, Color color)
    {
        // Once the pool is full, new sparks are dropped without any error.
        if (_count >= MaxParticles)
        {
            return;
        }

        Particles[_count++] = new Particle
        {
            Position  = position,
            Velocity  = velocity,
            Life      = life,
            StartSize = startSize,
            EndSize   = endSize,
            Drag      = drag,
            Color     = color,
        };
    }

    private static void Draw(Vector3 eye)
    {
        if (!EnsureCreated())
        {
            return;
        }

        for (int i = 0; i < _count; i++)
        {
            var p   = Particles[i];
            // `t` runs from 0 to just under 1, because `Update` has already removed particles that
            // reached their life.
            float t = p.Age / p.Life;
            float s = Mathf.Lerp(p.StartSize, p.EndSize, t);

            // Alpha ramps up over the first tenth of the life, then falls linearly to zero. For
            // example, with a colour alpha of 1, t = 0.05 gives 0.5 × 0.95 = 0.475.
            float alpha = p.Color.a * Mathf.Min(t * 10f, 1f) * (1f - t);

            // Face the quad towards the eye, falling back on fixed axes when the sight line
            // lines up with them
            var forward = eye - p.Position;

            // When the eye is straight above or below the spark, the cross product is zero, so the
            // fixed axis is used instead.
            var right = Vector3.Cross(Vector3.up, forward);
            right = right.sqrMagnitude > 1e-8f ? right.normalized : Vector3.right;

            var up = Vector3.Cross(forward, right);
            up = up.sqrMagnitude > 1e-8f ? up.normalized : Vector3.up;

            // `s` is a half-width, so each quad is 2s across.
            right *= s;
            up    *= s;

            // These corners follow the order that `EnsureCreated` gave the UVs and triangles.
            int v = i * 4;
            _vertices[v]     = p.Position - right - up;
            _vertices[v + 1] = p.Position + right - up;
            _vertices[v + 2] = p.Position + right + up;
            _vertices[v + 3] = p.Position - right + up;

            var c = new Color(p.Color.r, p.Color.g, p.Color.b, alpha);
            _colors[v]     = c;
            _colors[v + 1] = c;
            _colors[v + 2] = c;
            _colors[v + 3] = c;
        }

        // Collapse the slots that are no longer in use, so they draw nothing
        for (int i = _count; i < _drawn; i++)
        {
            int v = i * 4;

            _vertices[v]     = _vertices[v + 1] = _vertices[v + 2] = _vertices[v + 3] = Vector3.zero;
            _colors[v]       = _colors[v + 1]   = _colors[v + 2]   = _colors[v + 3]   = Color.clear;
        }

        // This count is remembered so that the next `Draw` can blank the slots that have since
        // fallen out of use.
        _drawn = _count;

        // The arrays are assigned back every frame so that the mesh picks up this frame's
        // positions and colours.
        _mesh!.vertices = _vertices;
        _mesh.colors    = _colors;

        // Wide bounds around the eye, so the mesh isn't culled wherever the sparks are
        _mesh.bounds = new Bounds(eye, Vector3.one * 2000f);

        _renderer!.enabled = _count > 0;
    }

    private static bool EnsureCreated()
    {
        if (_unavailable)
        {
            return false;
        }

        if (_mesh != null && _renderer != null)
        {
            return true;
        }

        // A null material marks the sparks as unavailable, so later calls don't try again.
        var material = LineFactory.CreateMaterial(GlowTextures.Spark);

        if (material == null)
        {
            _unavailable = true;
            return false;
        }

        try
        {
            const int verts = MaxParticles * 4;

            _vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(verts);
            _colors   = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color>(verts);

            var uvs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(verts);
            var indices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(MaxParticles * 6);

            for (int i = 0; i < MaxParticles; i++)
            {
                int v = i * 4;
                uvs[v]     = new Vector2(0, 0);
                uvs[v + 1] = new Vector2(1, 0);
                uvs[v + 2] = new Vector2(1, 1);
                uvs[v + 3] = new Vector2(0, 1);

                // Each quad is two triangles, (v, v+2, v+1) and (v, v+3, v+2), which share the
                // diagonal from v to v+2.
                int t = i * 6;
                indices[t]     = v;
                indices[t + 1] = v + 2;
                indices[t + 2] = v + 1;
                indices[t + 3] = v;
                indices[t + 4] = v + 3;
                indices[t + 5] = v + 2;
            }

            _mesh = new Mesh { name = "Gravity Gloves Sparks" };
            _mesh.MarkDynamic();
            _mesh.vertices  = _vertices;
            _mesh.colors    = _colors;
            _mesh.uv        = uvs;
            _mesh.triangles = indices;
            _mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The new mesh starts with no slots filled.
            _drawn          = 0;

            var go = new GameObject("Gravity Gloves Sparks");
            // The object is kept across scene loads, so the mesh and renderer persist once they
            // have been created.
            UnityEngine.Object.DontDestroyOnLoad(go);

            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = _mesh;

            _renderer = go.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial   = material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows   = false;
            // The renderer stays hidden until `Draw` has at least one live spark to show.
            _renderer.enabled          = false;

            return true;
        }
        catch (Exception e)
        {
            _unavailable = true;
            Mod.Log.Error($"Couldn't set up the sparks, so they're off: {e}");
            return false;
        }
    }

    private static float Range(float min, float max)
        => min + (float)Rng.NextDouble() * (max - min);

    private static Vector3 RandomDirection()
    {
        var d = new Vector3(Range(-1, 1), Range(-1, 1), Range(-1, 1));
        // A near-zero random vector can't be normalized, so `Vector3.up` is used instead.
        return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up;
    }
}

// Stand-in for MelonLoader's mod base classes: a MelonMod with its logger and the three callbacks a
// host program calls (OnInitializeMelon once, OnUpdate each frame, OnFixedUpdate each physics step).
using System.Linq;
using System.Reflection;

namespace MelonLoader;

public abstract class MelonBase
{
    private MelonLogger.Instance _logger;

    /// <summary>Named after the mod: the Name of the assembly's MelonInfo for this type, else the type's name.</summary>
    public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(ModName());

    private string ModName()
    {
        MelonInfoAttribute info = GetType().Assembly.GetCustomAttributes<MelonInfoAttribute>()
            .FirstOrDefault(i => i.SystemType == GetType());
        return info?.Name ?? GetType().Name;
    }
}

public abstract class MelonMod : MelonBase
{
    public virtual void OnInitializeMelon() { }

    public virtual void OnUpdate() { }

    public virtual void OnFixedUpdate() { }
}

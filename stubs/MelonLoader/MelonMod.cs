/* Stand-in for MelonLoader written for this project: the base class of a mod. The host creates the
   type named by the assembly's MelonInfo and calls the four hooks; LoggerInstance prefixes the
   mod's name from that MelonInfo. */
namespace MelonLoader;

public abstract class MelonMod
{
    private MelonLogger.Instance logger;

    public MelonLogger.Instance LoggerInstance => logger ??= new MelonLogger.Instance(
        (System.Attribute.GetCustomAttribute(GetType().Assembly, typeof(MelonInfoAttribute)) as MelonInfoAttribute)?.Name ?? GetType().Name);

    public virtual void OnInitializeMelon() { }
    public virtual void OnLateInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnLateUpdate() { }
}

/* Stand-in for MelonLoader written for this project: the assembly attributes that name a mod's
   entry type and the game it is for; the host reads them to load the mod. */
using System;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public class MelonInfoAttribute : Attribute
{
    public Type Type { get; }
    public string Name { get; }

    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        Type = type; Name = name;
    }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public class MelonGameAttribute : Attribute
{
    public MelonGameAttribute(string developer, string name) { }
}

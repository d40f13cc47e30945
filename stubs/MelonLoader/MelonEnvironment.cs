/* Stand-in for MelonLoader written for this project: the UserData folder under the current
   directory, worked out on each read. */
using System.IO;

namespace MelonLoader.Utils;

public static class MelonEnvironment
{
    public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
}

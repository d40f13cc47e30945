/* Stand-in for MelonLoader written for this project: log lines go to the console, warnings and
   errors marked as such; an Instance adds its mod's name in front. */
using System;

namespace MelonLoader;

public static class MelonLogger
{
    public static void Msg(string text) => Console.Out.WriteLine(text);
    public static void Warning(string text) => Console.Out.WriteLine("[Warning] " + text);
    public static void Error(string text) => Console.Out.WriteLine("[Error] " + text);

    public class Instance
    {
        private readonly string name;

        public Instance(string name) { this.name = name; }

        public void Msg(string text) => MelonLogger.Msg("[" + name + "] " + text);
        public void Warning(string text) => MelonLogger.Warning("[" + name + "] " + text);
        public void Error(string text) => MelonLogger.Error("[" + name + "] " + text);
    }
}

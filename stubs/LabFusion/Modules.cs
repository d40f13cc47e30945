/* Stand-in for LabFusion written for this project: module message handlers. Registering a handler
   type gives it a tag (its registration number); packets carry the tag so the stand-in server can
   hand them to the right handler. */
using System;
using System.Collections.Generic;
using LabFusion.Network;

namespace LabFusion.SDK.Modules;

public abstract class ModuleMessageHandler
{
    protected abstract void OnHandleMessage(ReceivedMessage received);

    internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
}

public static class ModuleMessageManager
{
    private static readonly List<ModuleMessageHandler> handlers = new();
    private static readonly Dictionary<Type, ushort> tags = new();

    // Registering the same type again keeps its first tag and handler.
    public static void RegisterHandler<T>() where T : ModuleMessageHandler, new()
    {
        if (tags.ContainsKey(typeof(T))) return;
        tags[typeof(T)] = (ushort)handlers.Count;
        handlers.Add(new T());
    }

    internal static ushort TagOf(Type type) =>
        tags.TryGetValue(type, out var tag) ? tag : throw new InvalidOperationException(type.Name + " is not registered");

    internal static ModuleMessageHandler HandlerOf(ushort tag) => tag < handlers.Count ? handlers[tag] : null;
}

/* Stand-in for LabFusion written for this project: this project's one-process stand-in of the
   network. Packets the mod sends wait in an outbox that the host or a test takes; packets the host
   or a test delivers, with a sender id, go to the handler registered for their tag. */
using System;
using System.Collections.Generic;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Network;

public static class StandInServer
{
    private static readonly List<byte[]> outbox = new();

    // Without a server there is nobody to send to, so the packet is dropped.
    internal static void Send(byte[] packet) { if (NetworkInfo.HasServer) outbox.Add(packet); }

    // Every packet sent since the last call, oldest first.
    public static List<byte[]> TakeSent()
    {
        var sent = new List<byte[]>(outbox);
        outbox.Clear();
        return sent;
    }

    // The packet RelayModule would send for data: TMessage's tag, then the data's bytes.
    internal static byte[] Pack<TMessage, TData>(TData data) where TMessage : ModuleMessageHandler where TData : INetSerializable
    {
        ushort tag = ModuleMessageManager.TagOf(typeof(TMessage));
        var writer = new NetWriter(2 + (data.GetSize() ?? 0));
        byte lo = (byte)tag, hi = (byte)(tag >> 8);
        writer.SerializeValue(ref lo); writer.SerializeValue(ref hi);
        data.Serialize(writer);
        return writer.ToArray();
    }

    // Hands a received packet to its handler; false when the packet has no registered tag.
    public static bool Deliver(byte sender, byte[] packet)
    {
        if (packet == null || packet.Length < 2) return false;
        var handler = ModuleMessageManager.HandlerOf((ushort)(packet[0] | packet[1] << 8));
        if (handler == null) return false;
        handler.Handle(new ReceivedMessage(sender, packet, 2));
        return true;
    }
}

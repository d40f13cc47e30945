/* Stand-in for LabFusion written for this project: sending and receiving module messages. A packet
   is the handler's tag (2 bytes, little-endian) followed by the data's bytes. */
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Network;

public static class NetworkInfo
{
    // Set by the host or a test: whether a server is joined, and this client's player id.
    public static bool HasServer { get; set; }
    public static byte LocalId { get; set; }
}

// Where a message goes. The stand-in server has one destination (its outbox), so routes only name.
public sealed class MessageRoute
{
    internal MessageRoute() { }
}

public static class CommonMessageRoutes
{
    public static readonly MessageRoute UnreliableToOtherClients = new();
}

public class ReceivedMessage
{
    private readonly byte[] packet;
    private readonly int offset;

    internal ReceivedMessage(byte? sender, byte[] packet, int offset) { Sender = sender; this.packet = packet; this.offset = offset; }

    public byte? Sender { get; }

    public T ReadData<T>() where T : INetSerializable, new()
    {
        var data = new T();
        data.Serialize(new NetReader(packet, offset));
        return data;
    }
}

public static class MessageRelay
{
    public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
        where TMessage : ModuleMessageHandler where TData : INetSerializable
        => StandInServer.Send(StandInServer.Pack<TMessage, TData>(data));
}

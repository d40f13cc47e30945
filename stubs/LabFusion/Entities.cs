/* Stand-in for LabFusion written for this project: the players in the session (each with its rig)
   and the networked entities with their owner. The host or a test adds them. */
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Network;

namespace LabFusion.Entities;

public class RigRefs
{
    public RigManager RigManager { get; internal set; }
}

public class NetworkPlayer
{
    public RigRefs RigRefs { get; } = new();
}

public static class NetworkPlayerManager
{
    private static readonly Dictionary<byte, NetworkPlayer> players = new();

    // Adds (or replaces) the player with this id.
    public static NetworkPlayer Add(byte id, RigManager rig)
    {
        var player = new NetworkPlayer();
        player.RigRefs.RigManager = rig;
        players[id] = player;
        return player;
    }

    public static bool TryGetPlayer(byte id, out NetworkPlayer player) => players.TryGetValue(id, out player);
}

public class NetworkEntity
{
    public byte OwnerId { get; set; }
}

public class EntityCache
{
    private readonly Dictionary<MarrowEntity, NetworkEntity> entities = new();

    public void Add(MarrowEntity marrow, NetworkEntity entity) => entities[marrow] = entity;
    public bool TryGet(MarrowEntity marrow, out NetworkEntity entity) => entities.TryGetValue(marrow, out entity);
}

public interface IMarrowEntityExtender
{
    public static readonly EntityCache Cache = new();
}

public static class NetworkEntityManager
{
    public static void TakeOwnership(NetworkEntity entity) => entity.OwnerId = NetworkInfo.LocalId;
}

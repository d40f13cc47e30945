/*
 * Sends each living hero's pose, animation and recent sounds to the other players in a LabFusion
 * session, and hands received data to Puppets. FusionHook is the entry point the rest of the mod
 * uses. It checks that the LabFusion assembly is loaded before any code naming its types runs,
 * then forwards calls to FusionBridge inside try blocks. Update sends at most every 0.05 s. Each
 * packet is a MarioSyncData, relayed unreliably to the other clients and read back by
 * MarioSyncMessage.
 */
using System;
using System.Collections.Generic;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace MarioBL
{
    // One Mario's state as sent to the other clients.
    public class MarioSyncData : INetSerializable
    {
        public byte idx, palette, alive;
        public byte hide;                     // 1 = the sender wants their body hidden
        public byte soundCount;               // how many of s0..s3 are in use
        public uint s0, s1, s2, s3;           // SM64 sound bits to replay on their copy
        public float x, y, z;
        public float yaw, scale;
        public int anim;
        public short frame;
        public uint flags;
        /// <summary>
        /// The size is 3 bytes + three position floats (12) + yaw and scale (8) + anim (4) + frame
        /// (2) + flags (4) + hide and soundCount (2) + four sounds (16) = 51. It must change along
        /// with any field.
        /// </summary>
        public int? GetSize() => 51;          // serialized size in bytes
        public void Serialize(INetSerializer ser)
        {
            ser.SerializeValue(ref idx); ser.SerializeValue(ref palette); ser.SerializeValue(ref alive);
            ser.SerializeValue(ref x);   ser.SerializeValue(ref y);       ser.SerializeValue(ref z);
            ser.SerializeValue(ref yaw); ser.SerializeValue(ref scale);
            ser.SerializeValue(ref anim); ser.SerializeValue(ref frame);
            ser.SerializeValue(ref flags);
            ser.SerializeValue(ref hide);
            ser.SerializeValue(ref soundCount);
            ser.SerializeValue(ref s0); ser.SerializeValue(ref s1);
            ser.SerializeValue(ref s2); ser.SerializeValue(ref s3);
        }
    }

    // relayed to the other clients and fed to Puppets
    public class MarioSyncMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<MarioSyncData>();
            // A missing sender id is passed on as 255.
            Puppets.OnData(received.Sender ?? 255, d);
        }
    }

    // Everything the rest of the mod needs from Fusion, so no other class
    // names a LabFusion type until we know the DLL was actually loaded.
    internal static class FusionBridge
    {
        public static void Init() { ModuleMessageManager.RegisterHandler<MarioSyncMessage>(); MelonLoader.MelonLogger.Msg("Mario: LabFusion sync ready"); }
        /// <summary>
        /// Any exception while asking counts as not being in a server.
        /// </summary>
        public static bool InServer { get { try { return NetworkInfo.HasServer; } catch { return false; } } }

        // Takes Fusion ownership of the entity that holds this rigidbody, so
        // what we do to it is synced to the other clients.
        public static void TakeOwnership(Rigidbody rb)
        {
            // Only entities found in LabFusion's cache of networked entities are claimed;
            // otherwise nothing happens.
            var me = rb.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
            if (me == null) return;
            NetworkEntity ne = null;
            if (LabFusion.Entities.IMarrowEntityExtender.Cache.TryGet(me, out ne) && ne != null)
                NetworkEntityManager.TakeOwnership(ne);
        }

        // Hides or restores a remote player's rig renderers. The renderers we
        // switched off are remembered per player so only those are restored.
        private static readonly Dictionary<byte, List<Renderer>> hidden = new();
        public static void SetPlayerHidden(byte player, bool hide)
        {
            // hidden has an entry exactly while a player is hidden, so repeating the current state
            // does nothing.
            if (hide == hidden.ContainsKey(player)) return;
            if (!hide)
            {
                foreach (var r in hidden[player]) if (r != null) r.enabled = true;
                hidden.Remove(player);
                return;
            }
            LabFusion.Entities.NetworkPlayer np = null;
            // If the player or rig is not found, nothing is recorded, and a later hide call tries
            // again.
            if (!NetworkPlayerManager.TryGetPlayer(player, out np) || np == null) return;
            var rm = np.RigRefs?.RigManager;
            if (rm == null) return;
            var rs = new List<Renderer>();
            foreach (var r in rm.GetComponentsInChildren<Renderer>(true))
                if (r.enabled) { r.enabled = false; rs.Add(r); }
            hidden[player] = rs;
        }

        public static void Send(MarioSyncData d)
        {
            // A lost packet is covered by the next one about 50 ms later.
            MessageRelay.RelayModule<MarioSyncMessage, MarioSyncData>(d, CommonMessageRoutes.UnreliableToOtherClients);
        }
    }

    // Drives all the networking and only reaches FusionBridge once the
    // LabFusion assembly is known to be loaded.
    internal static class FusionHook
    {
        public static bool Ready;
        private static float nextSend;

        public static void TryInit()
        {
            // Before any LabFusion type can be named.
            bool present = false;
            // LabFusion calls sit in separate small methods, so they are only compiled once this
            // check lets them be reached.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "LabFusion") { present = true; break; }
            if (!present) return;
            // Ready is set only if handler registration succeeded.
            try { InitInner(); Ready = true; }
            catch (Exception e) { MelonLoader.MelonLogger.Warning("Mario: LabFusion sync unavailable: " + e.Message); }
        }

        public static void TakeOwnership(Rigidbody rb)
        {
            if (!Ready) return;
            // Ownership and hiding failures are swallowed; only a failing send turns sync off.
            try { TakeOwnInner(rb); } catch { }
        }
        public static void SetPlayerHidden(byte player, bool hide)
        {
            if (!Ready) return;
            try { FusionBridge.SetPlayerHidden(player, hide); } catch { }
        }

        public static void Update()
        {
            if (!Ready || !MarioMod.prefSync.Value) return;
            if (Time.time < nextSend) return;
            // The next send time is set before sending, which limits sends to about 20 per second.
            nextSend = Time.time + 0.05f;
            // Any exception while sending sets Ready false, which stops every FusionHook call from
            // then on.
            try { SendInner(); }
            catch (Exception e) { Ready = false; MelonLoader.MelonLogger.Warning("Mario: sync stopped: " + e.Message); }
        }

        private static void InitInner() => FusionBridge.Init();
        private static void TakeOwnInner(Rigidbody rb) { if (FusionBridge.InServer) FusionBridge.TakeOwnership(rb); }

        private static void SendInner()
        {
            if (!FusionBridge.InServer) { SoundSync.Take(0); return; }     // keep the bits moving while solo
            // idx counts every Mario, dead ones included, so it always matches the position in
            // MarioMod.Marios.
            byte idx = 0;
            // Sounds are taken once per send and counted only on controlled heroes' packets. Other
            // heroes send soundCount 0, though s0..s3 still carry the same values.
            var sounds = SoundSync.Take(4);
            foreach (var m in MarioMod.Marios)
            {
                if (!m.Alive) { idx++; continue; }
                var st = m.State; var p = m.Pos;
                FusionBridge.Send(new MarioSyncData {
                    idx = idx, palette = (byte)m.palette, alive = 1,
                    x = p.x, y = p.y, z = p.z, yaw = st.faceAngle, scale = Space.S,
                    anim = st.animID, frame = st.animFrame, flags = st.flags,
                    hide = (byte)((m.controlled && MarioMod.prefHideBody.Value) ? 1 : 0),
                    soundCount = (byte)(m.controlled ? sounds.Length : 0),
                    s0 = sounds.Length > 0 ? sounds[0] : 0,
                    s1 = sounds.Length > 1 ? sounds[1] : 0,
                    s2 = sounds.Length > 2 ? sounds[2] : 0,
                    s3 = sounds.Length > 3 ? sounds[3] : 0 });
                idx++;
            }
        }
    }
}

/*
 * Wraps one native libsm64 character and bridges it to the Unity scene. FrameUpdate runs it on a
 * fixed 30 Hz step: each Tick gathers input from the player's controllers, from follow logic or
 * from boss logic. It then calls the native tick and copies the returned triangle soup into
 * double-buffered arrays. After that it resolves punches, stomps, carrying, riding, pickups and
 * hazards against Unity physics. Render interpolates those buffers into a dynamic mesh every
 * frame, and LateFrame moves the player's rig for the follow camera afterwards. The instance owns
 * unmanaged geometry buffers, a native id and several GameObjects until Destroy releases them, and
 * OnRebase must be called whenever the floating origin Space.O moves.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using BoneLib;

namespace MarioBL
{
    /// <summary>
    /// One instance per spawned character; many can coexist in MarioMod.Marios and they share the
    /// static overlap buffer, so no query result may be held across calls.
    /// </summary>
    public class Mario
    {
        /// <summary>
        /// Fixed simulation step of 1/30 s; timers below are decremented by this once per tick, not
        /// by frame time.
        /// </summary>
        const float TICK = 1f / 30f;
        /// <summary>
        /// Vertex capacity of every buffer: 3072 vertices, which is 1024 triangles of three
        /// unshared vertices each.
        /// </summary>
        const int MAXV = SM64.GEO_MAX_TRIANGLES * 3;

        /// <summary>
        /// True for the player-driven character; it alone locks the rig, reads controllers, handles
        /// grabbing and carrying and drives the camera.
        /// </summary>
        public readonly bool controlled;
        public readonly MarioColor palette;
        /// <summary>
        /// Selects EvilInput instead of follow logic and lets its punches damage and shove the
        /// player.
        /// </summary>
        public readonly bool evil;
        /// <summary>
        /// Counts down per tick in EvilInput; a punch is only issued once it reaches zero.
        /// </summary>
        private float evilPunchCd;
        /// <summary>
        /// Decremented only while an attack action is active, so the boss's player hits are spaced
        /// at least 0.5 s of attacking apart.
        /// </summary>
        private float playerHitCd;
        /// <summary>
        /// Native handle; stays -1 if creation fails and is reset to -1 on Destroy, which makes
        /// Alive false and turns most methods into no-ops.
        /// </summary>
        public int id = -1;
        public bool Alive => id >= 0;
        /// <summary>
        /// uint.MaxValue marks "no probe yet"; World.BuildProbe and World.DeleteProbe update it by
        /// reference.
        /// </summary>
        public uint probeObj = uint.MaxValue;

        // render state (double buffered per sim tick)
        private float[] prevPos = new float[MAXV * 3], curPos = new float[MAXV * 3];
        /// <summary>
        /// Normals, colors and UVs are single-buffered because only positions are interpolated
        /// between ticks.
        /// </summary>
        private float[] nrm = new float[MAXV * 3];
        private float[] col = new float[MAXV * 3];
        private float[] uv = new float[MAXV * 2];
        private GameObject go, anchor, shadow, meter;
        private Mesh mesh, meterMesh;
        private MarioLook look;
        private Il2CppStructArray<Vector3> uVerts, uNormals;
        private Il2CppStructArray<Vector2> uUvs;
        /// <summary>
        /// curTris and prevTris are the triangle counts of the two position buffers, and lastFilled
        /// is how many vertices the previous Render wrote, used to collapse the stale tail.
        /// </summary>
        private int curTris, prevTris, lastFilled = 0;
        /// <summary>
        /// Set by Tick so Render uploads normals and UVs only once per simulation step instead of
        /// every frame.
        /// </summary>
        private bool newTick;
        private SM64.GeometryBuffers geo;
        private SM64.MarioState state;
        private SM64.Inputs inputs;
        /// <summary>
        /// Unconsumed frame time, always kept at or below one TICK after FrameUpdate so the render
        /// alpha stays within 0..1.
        /// </summary>
        private float acc;
        /// <summary>
        /// Animation override used on the previous tick, or -1; a change tells the native render
        /// call to treat it as a new override.
        /// </summary>
        private int lastOverride = -1;

        // grabbing
        private Hand heldBy;
        /// <summary>
        /// Mario's offset from the grabbing hand, in the hand's local space, so he turns with the
        /// wrist.
        /// </summary>
        private Vector3 holdOffset;
        /// <summary>
        /// The last five hand positions, one per tick, newest first; the throw velocity is measured
        /// across them.
        /// </summary>
        private readonly Vector3[] handHist = new Vector3[5];
        private int handHistN;
        private bool lGripPrev, rGripPrev;

        // picking stuff up and carrying / throwing it
        private Rigidbody carried;
        /// <summary>
        /// bPrev gives edge detection on B, and bSuppressed swallows a B press that was used for a
        /// pickup or throw until the button is released.
        /// </summary>
        private bool carriedWasKinematic, bPrev, bSuppressed;
        /// <summary>
        /// pickTimer drives the lift pose and height, throwTimer drives the throw pose, and
        /// thrownUntil is the Time.time until which the thrown body cannot hurt him.
        /// </summary>
        private float pickTimer, throwTimer, thrownUntil;
        /// <summary>
        /// Instance id of the last thrown rigidbody, matched against colliders in Interact.
        /// </summary>
        private int thrownId;

        // riding platforms - movement is external, so track what we're standing on
        private Transform groundRef;
        /// <summary>
        /// groundLocal and groundYaw are his position and the ground's yaw captured at the end of
        /// one tick; ApplyRiding compares them against the ground's new pose on the next tick.
        /// </summary>
        private Vector3 groundLocal;
        private float groundYaw;

        // environment hazards
        private float deathTimer;

        // attacks: one hit per target per attack, and a stomp cooldown per enemy
        private readonly HashSet<int> hitThisAttack = new HashSet<int>();
        /// <summary>
        /// Keyed by enemy brain instance id, holding the Time.time until which that enemy cannot be
        /// stomped again.
        /// </summary>
        private readonly Dictionary<int, float> stompCooldown = new Dictionary<int, float>();

        // flashing meter when wedges change
        private float meterTimer;
        /// <summary>
        /// -1 until the first frame, so the initial wedge count sets the meter without flashing it.
        /// </summary>
        private int shownWedges = -1;
        // the follower gets stuck against walls - if it isn't moving while it wants to, jump
        private float stuckTime;
        private float jumpHold;
        // smoothed camera follow
        private Vector3 camFollow;
        private bool camFollowInit;
        // lock the player's own rig movement while they control Mario, restored on unlock
        private RemapRig lockedRig;
        private float savedMaxVel;
        private bool savedJump;
        private bool rigLocked;

        /// <summary>
        /// Width of one atlas column as a UV fraction, one eleventh of the range; the first column
        /// is treated as the cap tile.
        /// </summary>
        const float TILE = 1f / 11f;
        /// <summary>
        /// Index buffers for submesh 0 and submesh 1; they are rewritten in UpdateUvsAndWings
        /// whenever the wing triangle count changes.
        /// </summary>
        private Il2CppStructArray<int> mainIdx, wingIdx;
        private bool vanishShown;
        private readonly List<int> wingTris = new List<int>();   // tri idxs that are wing pixels
        private int lastWingCount = -1;

        public SM64.MarioState State => state;
        /// <summary>
        /// His height in Unity metres: 160 sm64 units divided by the Space.S scale. Nearly every
        /// reach, radius and distance below is a multiple of it.
        /// </summary>
        public static float HeightM => 160f / Space.S;

        /// <summary>
        /// Terrain and a collision probe are prepared before the native create call, because
        /// creation fails when no floor lies under the point. On failure the constructor logs and
        /// returns with id -1, leaving no visual.
        /// </summary>
        public Mario(bool controlled, MarioColor palette, Vector3 spawn, bool evil = false)
        {
            this.controlled = controlled;
            this.palette = palette;
            this.evil = evil;

            // load terrain here so Mario is assured he's viable to spawn right away
            if (World.I == null) { World.I = new World(); Space.O = spawn; World.I.ReloadStatic(spawn, true); }
            else if ((spawn - World.I.LoadCenter).magnitude > World.I.ReloadDistance) World.I.ReloadStatic(spawn, true);
            // Builds the dynamic-object collision probe at the spawn with zero motion so nearby
            // bodies exist as floor before creation.
            World.I.BuildProbe(spawn, Vector3.zero, ref probeObj);

            // Four bytes per float: positions, normals and colors take three floats per vertex and
            // UVs two. The library writes into these, and Destroy frees them.
            geo.position = Marshal.AllocHGlobal(MAXV * 3 * 4);
            geo.normal = Marshal.AllocHGlobal(MAXV * 3 * 4);
            geo.color = Marshal.AllocHGlobal(MAXV * 3 * 4);
            geo.uv = Marshal.AllocHGlobal(MAXV * 2 * 4);

            // He is created 2 sm64 units above the spawn point. The state position is seeded with
            // the spawn so Pos is valid before the first tick fills state.
            var sm = Space.ToSm(spawn);
            id = SM64.sm64_mario_create(sm.x, sm.y + 2f, sm.z);
            if (id < 0)
            {
                MelonLogger.Error("libsm64 could not create Mario here (no floor found under the spawn point). Try another spot.");
                return;
            }
            // face where the player's looking
            SM64.sm64_set_mario_faceangle(id, Space.YawFromUnityDir(-HeadFlatForward()));
            // Without this seed, Pos would read the origin until the first native tick and the
            // terrain reload in Tick would recenter there.
            state.px = sm.x; state.py = sm.y; state.pz = sm.z;
            // He is created with full health, so the meter's first wedge count is his real one.
            state.health = 0x880;

            // The visual is only built on successful creation, so a failed instance has no mesh
            // for Render to touch.
            BuildVisual();

            // The starting cap from MarioMod.Cap is applied at once; cap music is only requested
            // for the controlled one.
            ApplyCap(controlled);
            if (controlled && MarioMod.prefHideBody.Value) HideAvatar(true);
        }

        /// <summary>
        /// Feet position in Unity space, converted from the last state the native tick reported.
        /// </summary>
        public Vector3 Pos => Space.ToU(state.px, state.py, state.pz);
        /// <summary>
        /// Roughly mid-body, 45% of his height above the feet, used as the origin for most overlap
        /// and ray queries.
        /// </summary>
        public Vector3 Center => Pos + Vector3.up * (HeightM * 0.45f);
        public Vector3 FaceDir => Space.UnityDirFromYaw(state.faceAngle);
        bool Grounded => (state.action & SM64.ACT_FLAG_AIR) == 0; // jumping, falling, midair

        /// <summary>
        /// Returns a unit horizontal vector. It falls back to Vector3.forward when there is no head
        /// or both candidate vectors flatten to nearly zero.
        /// </summary>
        public static Vector3 HeadFlatForward()
        {
            // walk where the player's looking... unless they're looking straight up or down
            var head = BoneLib.Player.Head;
            var f = head != null ? head.forward : Vector3.forward;
            // Looking straight up or down leaves almost no horizontal component, so the head's up
            // vector is flattened instead, since it then points roughly along the view's
            // horizontal heading.
            f.y = 0; if (f.sqrMagnitude < 1e-4f && head != null) { f = head.up; f.y = 0; }
            return f.sqrMagnitude < 1e-6f ? Vector3.forward : f.normalized;
        }

        // pick a spot in front of the player, on the ground if there is any
        public static Vector3 PickSpawnPoint(float extra = 0f)
        {
            var head = BoneLib.Player.Head;
            var fwd = HeadFlatForward();
            var mode = MarioMod.Cam;
            // The distance ahead depends on the camera mode. For example, with HeightM 0.5 third
            // person gives max(0.6, 1.0) = 1.0 m and other modes give max(1.2, 0.75) = 1.2 m.
            float d = mode == CamMode.ThirdPerson ? Mathf.Max(0.6f, HeightM * 2f) : Mathf.Max(1.2f, HeightM * 1.5f);
            // In first person the player views from Mario's head, so he spawns at the player's
            // feet. Only the extra group offset is then added.
            if (mode == CamMode.FirstPerson) d = 0f; // start where you're already standing
            d += extra;
            // spread a group out sideways instead of dropping them on top of each other
            var side = Vector3.Cross(Vector3.up, fwd) * extra * 0.5f;
            // Starts from head height, then looks for ground within 6 m below a point 0.3 m above
            // it.
            var p = head.position + fwd * d + side;
            if (World.RaycastStatic(p + Vector3.up * 0.3f, Vector3.down, 6f, out var hit, true))
                return hit.point;
            // With no ground hit, it falls back to the physics rig's feet plus the same offsets,
            // and finally to 1.6 m below head height if the rig can't be read.
            try { return BoneLib.Player.PhysicsRig.feet.transform.position + fwd * d + side; }
            catch { return p - Vector3.up * 1.6f; }
        }

        // --- visual ---
        private void BuildVisual()
        {
            // The palette's look supplies the atlas, wing and vanish materials and the color-to-UV
            // mapping used by UpdateUvsAndWings.
            look = MarioLook.For(palette);

            go = new GameObject("SM64 Mario");
            go.transform.position = Space.O;
            // The mesh is in sm64 units, so the object sits at the floating origin and is scaled
            // down by Space.S. OnRebase keeps it there.
            go.transform.localScale = Vector3.one / Space.S;
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mesh = new Mesh();
            mesh.name = "MarioMesh";
            // Vertices are rewritten every frame, so the mesh is marked dynamic and uses
            // fixed-size arrays that are never reallocated.
            mesh.MarkDynamic();
            uVerts = new Il2CppStructArray<Vector3>(MAXV);
            uNormals = new Il2CppStructArray<Vector3>(MAXV);
            uUvs = new Il2CppStructArray<Vector2>(MAXV);
            var idx = new Il2CppStructArray<int>(MAXV);
            // Every triangle's second and third indices are swapped because Render mirrors x. A
            // mirror flips winding, and this swap keeps front faces facing out.
            for (int i = 0; i < MAXV; i += 3) { idx[i] = i; idx[i + 1] = i + 2; idx[i + 2] = i + 1; }
            mesh.vertices = uVerts; mesh.normals = uNormals; mesh.uv = uUvs;
            // wings in a separate submesh+material so only the wing faces are double-sided and styles can be swapped without touching the shared atlas.
            mesh.subMeshCount = 2;
            // mainIdx starts with every triangle in the first submesh. Wing triangles are later
            // degenerated here and moved to wingIdx.
            mainIdx = idx;
            wingIdx = new Il2CppStructArray<int>(3);  // primed with a throwaway degenerate tri
            // Both submeshes must have indices before materials are assigned. The three zero
            // indices of wingIdx form one degenerate triangle.
            mesh.SetTriangles(mainIdx, 0);
            mesh.SetTriangles(wingIdx, 1);
            mf.sharedMesh = mesh;
            var mats = new Il2CppReferenceArray<Material>(2);
            mats[0] = look.GetMaterial();
            mats[1] = look.GetWingMaterial();
            mr.sharedMaterials = mats;
            // Shadow casting stays on alongside the separate blob shadow from Effects.MakeShadow.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            anchor = new GameObject("SM64 Mario Light Anchor");
            // The anchor is moved to Center on every Render, so probe lighting follows him rather
            // than the mesh origin at Space.O.
            mr.probeAnchor = anchor.transform; // sample lights where he's standing now
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
            shadow = Effects.MakeShadow();
            meter = Effects.MakeMeter(out meterMesh);
            meter.SetActive(false);
        }

        /// <summary>
        /// Call once per frame with the frame's delta. It runs zero to three ticks, then renders
        /// with the leftover fraction as the interpolation alpha.
        /// </summary>
        public void FrameUpdate(float dt)
        {
            if (!Alive) return;
            // Clamping a long hitch to 0.25 s keeps a stall from queuing many seconds of ticks.
            if (dt > 0.25f) dt = 0.25f;
            acc += dt;
            int ticks = 0;
            // At most three ticks run per frame, so with dt 0.25 three ticks consume 0.1 s and the
            // leftover 0.15 s is then cut back to one TICK. The loop stops early if a tick deleted
            // him.
            while (acc >= TICK && ticks < 3) { acc -= TICK; Tick(); ticks++; if (!Alive) return; }
            // The backlog is dropped rather than replayed, so after a slow frame the simulation
            // runs behind real time instead of racing to catch up.
            if (acc > TICK) acc = TICK; // never catch up more than 3 ticks

            // The alpha is between 0 and 1, blending the previous tick's vertices toward the
            // latest ones.
            Render(acc / TICK);
            UpdateShadowAndMeter(dt);
            // Placement of the carried body runs per frame rather than per tick, so it moves as
            // smoothly as the interpolated mesh.
            if (carried != null) HoldCarried();
        }

        // runs after the regular update so the camera correction lands last
        public void LateFrame()
        {
            // Only the controlled instance ever moves the rig for the camera.
            // Not while a hand of that rig holds him either, or the rig would chase itself.
            if (!Alive || !controlled || heldBy != null) return;
            FollowCamera();
        }

        /// <summary>
        /// Order matters here. Riding and terrain come first so the native tick sees the current
        /// platform and surroundings, and input comes next. The native tick follows, then the
        /// geometry copy and any override pose, and last the Unity-side interactions that read the
        /// new state.
        /// </summary>
        unsafe void Tick()
        {
            if (controlled)
            {
                LockPlayerMovement();
                HandleGrab();
            }
            ApplyRiding(); // before reading the position so the body sits where it just landed
            var pos = Pos;
            // keep the loaded terrain around the driving Mario
            if (controlled || MarioMod.PlayerMario == null)
            {
                // Terrain is recentered around the controlled character, or around any character
                // when there is no player-driven one, once it drifts past World.I.ReloadDistance.
                var off = pos - World.I.LoadCenter;
                if (off.magnitude > World.I.ReloadDistance) World.I.ReloadStatic(pos, false);
            }
            // A water surface height becomes sm64 units relative to the origin. -100000 is passed
            // when there is none, far below any floor.
            var waterY = Water.LevelAt(Pos, HeightM);
            SM64.sm64_set_mario_water_level(id, waterY.HasValue
                ? Mathf.RoundToInt((waterY.Value - Space.O.y) * Space.S) : -100000);
            // build the dynamic collision probe around where he's heading this tick
            var bodyVel = new Vector3(-state.vx, state.vy, state.vz) / Space.S * 30f;
            // bodyVel mirrors x, divides by Space.S and multiplies by 30 to turn sm64 units per
            // tick into metres per second, so times TICK it is one tick's predicted travel for the
            // probe.
            World.I.BuildProbe(Pos, bodyVel * TICK, ref probeObj);
            // Only one input source runs per tick; both fully overwrite the inputs struct, apart
            // from the camera look when the buddy is already close.
            if (controlled) ReadInput(); else BuddyInput();
            // HandleCarry runs after ReadInput because it reads and may clear the B press before
            // the native tick sees it.
            if (controlled) HandleCarry();
            // While a hand holds him, his position is forced to the hand each tick and all
            // velocity is zeroed so the native physics can't carry him off.
            if (heldBy != null)
            {
                var hp = Space.ToSm(heldBy.transform.position + heldBy.transform.rotation * holdOffset);
                SM64.sm64_set_mario_position(id, hp.x, hp.y, hp.z);
                SM64.sm64_set_mario_velocity(id, 0, 0, 0);
                SM64.sm64_set_mario_forward_velocity(id, 0);
            }
            // The fields are pinned so the native tick can read inputs and write the state and the
            // geometry buffer descriptor in place.
            fixed (SM64.Inputs* pi = &inputs)
            fixed (SM64.MarioState* ps = &state)
            fixed (SM64.GeometryBuffers* pg = &geo)
                SM64.sm64_mario_tick(id, pi, ps, pg);
            // swap render buffers, copy new one
            var tmp = prevPos; prevPos = curPos; curPos = tmp;
            // After the swap, prevPos holds the last tick's vertices, and the newest data is
            // copied into the array that held the older ones.
            prevTris = curTris; curTris = geo.numTrianglesUsed;
            // Three vertices per triangle, and only the used part of each native buffer is copied,
            // in floats.
            int nv = curTris * 3;
            Marshal.Copy(geo.position, curPos, 0, nv * 3);
            Marshal.Copy(geo.normal, nrm, 0, nv * 3);
            Marshal.Copy(geo.color, col, 0, nv * 3);
            Marshal.Copy(geo.uv, uv, 0, nv * 2);
            // overrides play on top of the regular tick - libsm64's own action machinery doesn't do any of these.
            int ov = OverrideAnim();
            // When an override pose applies, the native library re-renders with that animation,
            // and the geometry copied just above is replaced by this output.
            if (ov >= 0) fixed (SM64.GeometryBuffers* pg = &geo) SM64.sm64_mario_render_with_anim(id, ov, (byte)(ov != lastOverride ? 1 : 0), pg);
            if (ov >= 0)
            {
                // The override render may use a different triangle count, so the count and copies
                // are refreshed. prevTris keeps the pre-tick value, which can disable
                // interpolation for that frame.
                curTris = geo.numTrianglesUsed; nv = curTris * 3;
                Marshal.Copy(geo.position, curPos, 0, nv * 3);
                Marshal.Copy(geo.normal, nrm, 0, nv * 3);
                Marshal.Copy(geo.color, col, 0, nv * 3);
                Marshal.Copy(geo.uv, uv, 0, nv * 2);
            }
            // Remembered so the next tick can tell whether the override changed.
            lastOverride = ov;
            // UV remapping and wing splitting run on the final geometry of the tick, override or
            // not.
            UpdateUvsAndWings(nv);
            UpdateVanishLook();
            // Flags Render to upload the fresh normals and UVs on its next call.
            newTick = true;

            // These Unity-side reactions read the state the native tick just produced, and
            // UpdateGroundRef sets up the next tick's ApplyRiding.
            Interact();
            UpdateGroundRef();
            KeepCap();
            CollectCoins();
            CollectCaps();
            // Health below 0x100 means zero wedges, since the wedge count is health shifted right
            // by 8.
            if (state.health < 0x100)
            {
                deathTimer += TICK;
                // After 3.5 s, about 105 ticks, at zero wedges he respawns. The return skips
                // nothing further because this is the last step.
                if (deathTimer > 3.5f) { Respawn(); return; }
            }
            else deathTimer = 0f;
        }

        private void Respawn()
        {
            deathTimer = 0;
            // Followers use the 0.5 m extra spacing so several respawning at once spread out
            // sideways.
            var p = controlled ? PickSpawnPoint() : PickSpawnPoint(0.5f); // spread a group out on a shared spawn
            TeleportTo(p);
            // 0x880 is full health: 0x880 >> 8 gives 8 wedges, the meter's maximum.
            SM64.sm64_set_mario_health(id, 0x880);
            // Forcing freefall drops him cleanly from the new point onto the ground, whatever
            // action he was dying in.
            SM64.sm64_set_mario_action(id, SM64.ACT_FREEFALL);
            // The configured cap is given back silently.
            ApplyCap(false);
        }

        // --- input mapping ---
        private void ReadInput()
        {
            // The inputs are rebuilt from scratch each tick, so a button that is not read here
            // counts as released.
            var lc = BoneLib.Player.LeftController;
            var rc = BoneLib.Player.RightController;

            // camera is yaw only
            var fwd = HeadFlatForward();
            // sm64 space mirrors Unity's axes, so the camera direction and stick x are negated
            // when passed through.
            inputs.camLookX = fwd.x;
            inputs.camLookZ = -fwd.z;

            // Clearing first means that while held in a hand he gets the camera direction but no
            // stick or buttons.
            inputs.stickX = 0; inputs.stickY = 0;
            inputs.buttonA = inputs.buttonB = inputs.buttonZ = 0;

            // can't steer or do much while being carried around
            if (heldBy != null) return;

            // Keyboard values come first; controller input is merged in, the stronger stick wins
            // and buttons are OR-ed.
            KeyboardInput.Read(out var stick, out bool ka, out bool kb, out bool kz); // desktop fallback
            {
                // The block only runs when both controllers are present; with one missing, only
                // keyboard input is used.
                if (lc != null && rc != null)
                {
                    var real = lc.GetThumbStickAxis();
                    if (real.sqrMagnitude > stick.sqrMagnitude) stick = real;
                    bool empty = HandEmpty(BoneLib.Player.RightHand);
                    bool leftEmpty = HandEmpty(BoneLib.Player.LeftHand);
                    ka |= rc.GetAButton();
                    // B is the left A button, or the right trigger while the right hand holds
                    // nothing, so trigger punches don't clash with using a held item.
                    kb |= lc.GetAButton() || (empty && rc.GetPrimaryInteractionButton());
                    // Z is the left trigger, again only while that hand is empty.
                    kz |= leftEmpty && lc.GetPrimaryInteractionButton();
                }
            }
            // A 0.15 deadzone, then clamping to the unit circle so a diagonal keyboard stick can't
            // exceed full tilt.
            if (stick.magnitude < 0.15f) stick = Vector2.zero;
            if (stick.magnitude > 1f) stick = stick.normalized;
            // stickX is negated to match the mirrored x, while stickY is forward relative to the
            // camera direction set above.
            inputs.stickX = -stick.x;
            inputs.stickY = stick.y;
            inputs.buttonA = (byte)(ka ? 1 : 0);
            inputs.buttonB = (byte)(kb ? 1 : 0);
            inputs.buttonZ = (byte)(kz ? 1 : 0);
        }

        // keep the buddy with the player: walk toward them, jump anything
        // that stands in the way, jump up when they're higher. Never move their body
        private void BuddyInput()
        {
            // Input is cleared first, so any early return below leaves him standing still.
            inputs.buttonA = inputs.buttonB = inputs.buttonZ = 0;
            inputs.stickX = inputs.stickY = 0;
            var player = MarioMod.PlayerMario;
            // The boss uses its own input routine; everything below is follow logic.
            if (evil) { EvilInput(); return; }
            Vector3 target;
            // He follows the player-driven character when there is a live one other than himself,
            // otherwise the player's physical feet; with neither readable he idles.
            if (player != null && !ReferenceEquals(player, this) && player.Alive)
                target = player.Pos;
            else
            {
                try { target = BoneLib.Player.PhysicsRig.feet.transform.position; }
                catch { return; }
            }
            // Only horizontal distance counts for stopping and steering, while height difference
            // is handled separately by the jump check.
            var to = target - Pos; to.y = 0;
            // Within the stop radius he stands still and the stuck timer resets. With HeightM 0.5
            // the radius is max(0.35, 0.7) = 0.7 m.
            float stop = Mathf.Max(0.35f, HeightM * 1.4f);
            if (to.magnitude < stop)
            {
                stuckTime = 0;
                return;
            }
            // The camera look is aimed at the target so a forward stick walks straight toward it.
            var d = to.normalized;
            inputs.camLookX = d.x;
            inputs.camLookZ = -d.z;
            // Speed ramps with distance, reaching full tilt at twice the stop radius. For example,
            // with stop 0.7 m and 1.05 m away, stickY is 0.75.
            inputs.stickY = Mathf.Clamp01(to.magnitude / (stop * 2f));
            // Grounded and slower than 4 units of forward speed while trying to move counts as
            // stuck.
            if (Grounded && Mathf.Abs(state.forwardVelocity) < 4f) stuckTime += TICK;
            else stuckTime = 0;
            // After 0.4 s stuck, A is held for 0.3 s, about nine ticks, long enough to register as
            // a jump.
            if (stuckTime > 0.4f) { jumpHold = 0.3f; stuckTime = 0; }
            if (jumpHold > 0f) { jumpHold -= TICK; inputs.buttonA = 1; }
            // He also jumps when the target is more than 0.8 of his height above him and within
            // three stop radii.
            if (target.y - Pos.y > HeightM * 0.8f && Grounded && to.magnitude < stop * 3f)
                inputs.buttonA = 1; // jump up onto whatever they're on
        }

        // the boss: walks straight at the player and throws punches
        private void EvilInput()
        {
            // Unlike the follower, the boss also targets the player-driven character when that is
            // itself a live character, falling back to the player's feet.
            Vector3 target;
            var player = MarioMod.PlayerMario;
            if (player != null && player.Alive) target = player.Pos;
            else
            {
                try { target = BoneLib.Player.PhysicsRig.feet.transform.position; }
                catch { return; }
            }
            var to = target - Pos; to.y = 0;
            // reach is his punch range: with HeightM 0.5 that is max(0.35, 0.45) = 0.45 m.
            float reach = Mathf.Max(0.35f, HeightM * 0.9f);
            // The zero-length check avoids normalizing when he stands exactly on the target; then
            // the camera and stick keep their cleared values.
            if (to.sqrMagnitude > 1e-6f)
            {
                var d = to.normalized;
                inputs.camLookX = d.x;
                inputs.camLookZ = -d.z;
                // sprint when far, then slow right down to swing at the player
                inputs.stickY = to.magnitude > reach * 0.6f ? 1f : 0.15f;
            }
            // Stuck detection only counts while still outside punch reach, so standing still to
            // punch doesn't trigger jumps.
            if (Grounded && Mathf.Abs(state.forwardVelocity) < 4f && to.magnitude > reach)
                stuckTime += TICK;
            else stuckTime = 0;
            if (stuckTime > 0.4f) { jumpHold = 0.3f; stuckTime = 0; }
            if (jumpHold > 0f) { jumpHold -= TICK; inputs.buttonA = 1; }
            // The cooldown keeps falling even while out of reach, so the first swing on arrival
            // fires at once.
            evilPunchCd -= TICK;
            // Within reach and off cooldown he presses B; Interact then applies any damage from
            // the resulting attack action.
            if (to.magnitude < reach && evilPunchCd <= 0f)
            {
                inputs.buttonB = 1; // the punch itself is resolved in Interact();
                // the small cooldown keeps it from being spammed
                evilPunchCd = 0.45f;
            }
        }

        /// <summary>
        /// Any exception while reading the hand is treated as empty.
        /// </summary>
        private static bool HandEmpty(Hand h)
        {
            try { return h == null || h.m_CurrentAttachedGO == null; }
            catch { return true; }
        }

        // freeze the local player's own movement while they control Mario,
        // restoring it again on unlock
        void LockPlayerMovement()
        {
            // the RemapRig dictates how fast you walk and whether you can jump
            try
            {
                // Nothing happens until a rig exists; all failures are swallowed so a missing rig
                // never breaks the tick.
                var rig = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.remapHeptaRig : null;
                if (rig == null) return;
                // On the first lock, or when the rig instance changed by native pointer, the old
                // rig is restored first and the new one's original values saved.
                if (!rigLocked || lockedRig == null || lockedRig.Pointer != rig.Pointer)
                {
                    // Restoring the previous rig before saving the new one keeps a rig from being
                    // left frozen after a respawn swaps it.
                    if (rigLocked) UnlockPlayerMovement();
                    lockedRig = rig;
                    savedMaxVel = rig.maxVelocity;
                    savedJump = rig.jumpEnabled;
                    rigLocked = true;
                }
                // re-clamp every tick in case something else restored them
                if (rig.maxVelocity > 0.011f) rig.maxVelocity = 0.01f;
                // Speed is capped at 0.01 and jumping is disabled every tick, since other code may
                // reset them; the 0.011 check avoids needless writes.
                if (rig.jumpEnabled) rig.jumpEnabled = false;
            }
            catch { }
        }

        /// <summary>
        /// Does nothing unless a lock is active, so it is safe to call repeatedly.
        /// </summary>
        void UnlockPlayerMovement()
        {
            // rigLocked is cleared before the restore attempt, so a failing restore is not
            // retried.
            if (!rigLocked) return;
            rigLocked = false;
            try
            {
                if (lockedRig != null)
                {
                    lockedRig.maxVelocity = savedMaxVel;
                    lockedRig.jumpEnabled = savedJump;
                }
            }
            catch { }
            lockedRig = null;
        }

        // --- hide the player's avatar ---
        // disables every enabled renderer under the rig and remembers them so they can be restored
        readonly System.Collections.Generic.List<Renderer> hiddenRenderers = new System.Collections.Generic.List<Renderer>();
        /// <summary>
        /// Hiding records only renderers that were enabled, so unhiding never turns on ones that
        /// were off before. Calling hide twice adds nothing new the second time.
        /// </summary>
        public void HideAvatar(bool hide)
        {
            try
            {
                if (hide)
                {
                    var rm = BoneLib.Player.RigManager;
                    if (rm == null) return;
                    foreach (var r in rm.GetComponentsInChildren<Renderer>(true))
                        if (r.enabled) { r.enabled = false; hiddenRenderers.Add(r); }
                }
                else // reverse everything above
                {
                    // Renderers destroyed since hiding are skipped.
                    foreach (var r in hiddenRenderers) if (r != null) r.enabled = true;
                    hiddenRenderers.Clear();
                }
            }
            catch { }
        }

        // --- grabbing: close your hand near him to pick him up, fling your arm to launch him ---
        private void HandleGrab()
        {
            // Both controllers are needed to read grip; without them neither grabbing nor throwing
            // progresses.
            var lc = BoneLib.Player.LeftController;
            var rc = BoneLib.Player.RightController;
            if (lc == null || rc == null) return;
            // The grip values are stored at the end for edge detection, so a grab needs a fresh
            // squeeze, not a held grip.
            bool lG = Grip(lc), rG = Grip(rc);
            // When not held, a new squeeze near him starts a grab, and the right hand wins if both
            // squeeze on the same tick.
            if (heldBy == null)
            {
                // Grab reach is one body height, and at least 0.25 m.
                float reach = Mathf.Max(0.25f, HeightM * 1.0f);
                Hand h = null;
                if (rG && !rGripPrev && Near(BoneLib.Player.RightHand, reach)) h = BoneLib.Player.RightHand;
                else if (lG && !lGripPrev && Near(BoneLib.Player.LeftHand, reach)) h = BoneLib.Player.LeftHand;
                if (h != null)
                {
                    heldBy = h;
                    // The hand history restarts so the throw velocity isn't measured from an
                    // earlier grab.
                    handHistN = 0;
                    // keep him where he was relative to the hand
                    holdOffset = Quaternion.Inverse(h.transform.rotation) * (Pos - h.transform.position);
                    // The offset is capped at one body height, so a grab at the edge of reach
                    // pulls him closer to the hand.
                    if (holdOffset.magnitude > HeightM) holdOffset = holdOffset.normalized * HeightM;
                    // Freefall cancels whatever he was doing; while held, Tick then pins his
                    // position to the hand.
                    SM64.sm64_set_mario_action(id, SM64.ACT_FREEFALL);
                }
            }
            else
            {
                // The grab persists only while the grabbing hand's own grip stays closed.
                bool stillHeld = (heldBy == BoneLib.Player.RightHand) ? rG : lG;
                var p = heldBy.transform.position;
                // Samples shift one slot each tick and the oldest falls off, so handHist[0] is
                // always this tick's hand position.
                for (int i = handHist.Length - 1; i > 0; i--) handHist[i] = handHist[i - 1];
                handHist[0] = p; handHistN++;
                if (!stillHeld)
                {
                    // Velocity is averaged over up to four tick intervals. For example, five
                    // samples give back = 4, a span of 0.133 s, and a release on the first held
                    // tick gives back = 0 and no throw.
                    int back = Mathf.Min(handHistN, handHist.Length) - 1;
                    // The velocity is measured across the history rather than frame to frame,
                    // which smooths out hand jitter at release.
                    var v = back > 0 ? (handHist[0] - handHist[back]) / (back * TICK) : Vector3.zero;
                    heldBy = null;
                    // The 1.6 gain makes the launch stronger than the raw hand speed.
                    v *= 1.6f; // flicking your whole arm, not just your wrist
                    // unity -> sm64 space: x mirrored, up and forward carry over
                    var s = new Vector3(-v.x, v.y, v.z) * Space.S / 30f;
                    // s is in sm64 units per tick. Horizontal speed is capped at 120, and the
                    // vertical part is later clamped to -75..110.
                    float hv = Mathf.Min(new Vector2(s.x, s.z).magnitude, 120f);
                    // face the throw direction so the forward velocity carries him that way
                    if (hv > 1f) SM64.sm64_set_mario_faceangle(id, Mathf.Atan2(s.x, s.z));
                    // Below 1 unit of horizontal speed he is just dropped, with no turn and no
                    // horizontal velocity.
                    SM64.sm64_set_mario_forward_velocity(id, hv);
                    SM64.sm64_set_mario_velocity(id, hv > 1f ? s.x : 0, Mathf.Clamp(s.y, -75f, 110f), hv > 1f ? s.z : 0);
                }
            }
            // Saved after both branches so the next tick detects new presses.
            lGripPrev = lG; rGripPrev = rG;
        }

        /// <summary>
        /// Any of three signals counts as a closed hand: the solved grip above half, the secondary
        /// button, or grip force above 0.35.
        /// </summary>
        private static bool Grip(BaseController c)
        {
            try { return c._solvedGrip > 0.5f || c.GetSecondaryInteractionButton() || c.GetGripForce() > 0.35f; }
            catch { return false; }
        }

        /// <summary>
        /// Measures from the hand to the nearest point on a vertical segment from his feet to his
        /// head height.
        /// </summary>
        private bool Near(Hand h, float reach)
        {
            if (h == null) return false;
            var p = h.transform.position;
            // gap between the hand and the nearest point on Mario's vertical axis
            float fr = Mathf.Clamp(p.y, Pos.y, Pos.y + HeightM);
            // Clamping the hand's height to that segment gives the closest point. A hand beside
            // his waist measures only horizontal distance, while a hand above his head also counts
            // the height gap.
            var c = new Vector3(Pos.x, fr, Pos.z);
            return (p - c).magnitude < reach;
        }

        // --- picking things up and throwing them ---
        private void HandleCarry()
        {
            // B press edge; a press used for pickup/throw is swallowed until B is released
            bool b = inputs.buttonB != 0;
            // Only the press edge acts, so holding B never repeats a pickup or throw.
            bool press = b && !bPrev;
            bPrev = b;
            // While suppressed, B is hidden from the native tick and the suppression ends once B
            // is released.
            if (bSuppressed) { if (!b) bSuppressed = false; else inputs.buttonB = 0; }
            if (!press) return;
            float h = HeightM;
            // A press while carrying throws, and the object is released before velocity is set so
            // it is no longer kinematic.
            if (carried != null)
            {
                // a little toss forward and up
                var rb = carried;
                ReleaseCarried();
                // The thrown body is remembered for 1.5 s so it can't hurt him in Interact right
                // after leaving his hands.
                thrownId = rb.GetInstanceID();
                thrownUntil = Time.time + 1.5f;
                throwTimer = 0.35f;
                inputs.buttonB = 0; bSuppressed = true;
                // Throw speed scales with size: with HeightM 0.5, th = 4.5 m/s forward plus 1.575
                // m/s upward.
                float th = Mathf.Max(2.5f, h * 9f);
                rb.velocity = FaceDir * th + Vector3.up * th * 0.35f;
                return;
            }
            // Pickups only happen on the ground; an airborne B press without a carried object
            // passes through as an attack.
            if (!Grounded) return;
            // The pickup sphere sits just in front of his chest, with a radius of 0.4 of his
            // height.
            int n = Physics.OverlapSphereNonAlloc(Center + FaceDir * (h * 0.45f), h * 0.4f, overlap, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = overlap[i];
                // Rig parts and any player's body are never picked up.
                if (c == null || World.IsRig(c) || IsAnyPlayer(c)) continue;
                var rb = c.attachedRigidbody;
                // Only free, non-kinematic bodies without an NPC brain qualify.
                if (rb == null || rb.isKinematic || Npc.BrainOf(c) != null) continue;
                // don't pick up anything too big or too heavy
                var size = c.bounds.size;
                // The size and mass limits scale with him. At HeightM 0.5 that is bounds under 0.8
                // m and mass up to 30 kg, and doubling his height quadruples the mass limit.
                if (size.magnitude > h * 1.6f || rb.mass > 30f * (h / 0.5f) * (h / 0.5f)) continue;
                carried = rb;
                carriedWasKinematic = rb.isKinematic;
                // The body is made kinematic so HoldCarried can place it each frame without
                // physics fighting back.
                rb.isKinematic = true;
                // Its id goes into World.IgnoreBodies until ReleaseCarried removes it.
                World.IgnoreBodies.Add(rb.GetInstanceID());
                // Network ownership is taken so this client's placement of the body is the one
                // that counts.
                FusionHook.TakeOwnership(rb);
                // The 0.5 s lift matches the pickTimer span that HoldCarried and OverrideAnim use.
                pickTimer = 0.5f;
                inputs.buttonB = 0; bSuppressed = true; // the press was a pickup, not a punch
                break;
            }
        }

        private void HoldCarried()
        {
            if (carried == null) return;
            float h = HeightM;
            // The base gap in front of him is 0.35 of his height, widened by 0.6 of the body's
            // larger horizontal half-extent so big objects don't overlap him.
            float gap = h * 0.35f;
            try
            {
                var col = carried.GetComponentInChildren<Collider>();
                if (col != null) gap += Mathf.Max(col.bounds.extents.x, col.bounds.extents.z) * 0.6f;
            }
            catch { }
            // During the lift the height blends from 0.15 to 0.55 of his height as pickTimer runs
            // from 0.5 to 0, then holds at 0.55.
            var target = Pos + FaceDir * gap
                + Vector3.up * (pickTimer > 0 ? Mathf.Lerp(h * 0.55f, h * 0.15f, pickTimer / 0.5f) : h * 0.55f);
            carried.transform.position = target;
            // The carried body is turned to face the same way he does.
            carried.transform.rotation = Quaternion.LookRotation(FaceDir);
        }

        private void ReleaseCarried()
        {
            if (carried == null) return;
            try
            {
                // The body leaves the ignore set and gets its kinematic flag back; exceptions are
                // swallowed so a destroyed body still clears the reference.
                World.IgnoreBodies.Remove(carried.GetInstanceID());
                carried.isKinematic = carriedWasKinematic;
            }
            catch { }
            carried = null;
        }

        // --- riding: remember what he's standing on, so he moves along with it ---
        private void UpdateGroundRef()
        {
            // The reference is cleared every tick, so riding only continues while the ray keeps
            // finding ground under him.
            groundRef = null;
            if (!Grounded || heldBy != null) return;
            // A ray from his center reaches 0.7 of his height down, just past his feet.
            if (!World.RaycastMario(Center, Vector3.down, HeightM * 0.7f, out var hit)) return;
            var rb = hit.collider.attachedRigidbody;
            // With a rigidbody he tracks the body's root transform, so a moving compound object
            // carries him as a whole.
            var t = rb != null ? rb.transform : hit.collider.transform;
            groundRef = t;
            // His feet are stored in the ground's local space, so the next tick's ApplyRiding can
            // see how far that point moved.
            groundLocal = t.InverseTransformPoint(Pos);
            groundYaw = t.eulerAngles.y;
        }

        private void ApplyRiding()
        {
            if (groundRef == null || heldBy != null) return;
            // The stored local point is transformed by the ground's current pose to find where he
            // should be now.
            var newPos = groundRef.TransformPoint(groundLocal);
            var shift = newPos - Pos;
            // Yaw change in degrees since the last tick, wrapped to -180..180.
            float dYaw = Mathf.DeltaAngle(groundYaw, groundRef.eulerAngles.y);
            // A platform that hasn't moved or turned causes no writes.
            if (shift.sqrMagnitude < 1e-10f && Mathf.Abs(dYaw) < 0.01f) return;

            // A jump of more than 3 m in one tick is treated as a teleport and drops the reference
            // rather than dragging him along.
            if (shift.magnitude > 3f) { groundRef = null; return; } // teleported or otherwise jumped away

            // His native position is moved, and the local state too, so Tick's following reads
            // already see the new spot.
            var sm = Space.ToSm(newPos);
            SM64.sm64_set_mario_position(id, sm.x, sm.y, sm.z);
            // The native face angle is in radians with the opposite rotation sense, so a clockwise
            // Unity turn is subtracted. The result is wrapped into -π..π.
            state.px = sm.x; state.py = sm.y; state.pz = sm.z;
            // turning with a rotating platform
            if (Mathf.Abs(dYaw) > 0.01f)
                SM64.sm64_set_mario_faceangle(id, Mathf.Repeat(
                    state.faceAngle - dYaw * Mathf.Deg2Rad + Mathf.PI, Mathf.PI * 2) - Mathf.PI);
        }

        // --- punches and stomps ---
        private float AttackDamage()
        {
            // scales with his size
            float s = Mathf.Clamp(HeightM / 0.5f, 0.6f, 3f);
            if ((state.flags & SM64.MARIO_METAL_CAP) != 0) s *= 2f;
            uint a = state.action;
            // For example, with HeightM 0.5 the size factor s is 1, so a ground pound deals 3.5,
            // doubled to 7 with the metal cap. The factor is clamped to 0.6..3.
            if (a == SM64.ACT_GROUND_POUND) return 3.5f * s;
            if (a == SM64.ACT_JUMP_KICK) return 2.2f * s;
            if ((a & SM64.ACT_FLAG_AIR) != 0) return 1.8f * s;  // air attacks
            return 1.2f * s;
        }

        // punches hurt and shove anything in front of him, stomps hurt enemies,
        // running bumps props, and fast things hitting him hurt him
        private void Interact()
        {
            // Nothing is resolved while he is held in a hand.
            if (heldBy != null) return;
            var body = Center;
            float h = HeightM;
            uint act = state.action;
            // The carried body's id is skipped by every check below; 0 when nothing is carried.
            int carriedId = carried != null ? carried.GetInstanceID() : 0;
            // attacks (not while flying).
            //    For ground pounds, the hit is centered on his feet.
            if ((act & SM64.ACT_FLAG_ATTACKING) != 0 && act != SM64.ACT_FLYING)
            {
                // Ground pounds center the hit sphere on his feet, and other attacks center it 0.4
                // of his height in front of his chest.
                bool pound = act == SM64.ACT_GROUND_POUND;
                var hitSpot = pound ? Pos : body + FaceDir * (h * 0.4f);
                // Radius 0.45 of his height; results land in the shared overlap buffer, so at most
                // 64 colliders count.
                int n = Physics.OverlapSphereNonAlloc(hitSpot, h * 0.45f, overlap, -1, QueryTriggerInteraction.Ignore);
                // The cooldown is only decremented inside this branch, so it only counts down
                // while an attack action runs.
                playerHitCd -= TICK;
                for (int i = 0; i < n; i++)
                {
                    var c = overlap[i];
                    if (c == null) continue;
                    // hitting the player: only the boss hurts and knocks back, with a cooldown
                    if (World.IsRig(c))
                    {
                        // Only the boss hurts the player. Player damage is 0.12 of attack damage,
                        // about 0.14 for a plain punch at HeightM 0.5, with a small upward shove.
                        if (evil && playerHitCd <= 0f)
                        {
                            playerHitCd = 0.5f;
                            try { BoneLib.Player.RigManager.health.TAKEDAMAGE(AttackDamage() * 0.12f); } catch { }
                            try
                            {
                                var prb = c.attachedRigidbody;
                                if (prb != null) prb.AddForce((FaceDir + Vector3.up * 0.3f) * 3f, ForceMode.VelocityChange);
                            }
                            catch { }
                        }
                        continue;
                    }
                    var rb = c.attachedRigidbody;
                    var brain = Npc.BrainOf(c);
                    // Hits are keyed by the NPC brain, then the rigidbody, then the collider, so
                    // one enemy made of many colliders is hit only once per attack.
                    int target = brain != null ? brain.GetInstanceID() : rb != null ? rb.GetInstanceID() : c.GetInstanceID();
                    // Bodies in his hands are skipped so he doesn't punch what he's carrying.
                    if (target == carriedId) continue; // whatever's in his hands gets left alone.
                    // The set persists for as long as the attack action flag stays on and is
                    // cleared on the first tick without it.
                    if (!hitThisAttack.Add(target)) continue; // punched several spots, still one hit
                    // Ground pounds push outward from his feet with a downward bias, and other
                    // attacks push forward and slightly upward.
                    var dir = pound
                        ? Vector3.down * 0.3f + (c.transform.position - Pos).normalized
                        : FaceDir + Vector3.up * 0.35f;
                    // Normalized after mixing, so push strength depends only on the push formula.
                    dir.Normalize();
                    // Npc.Damage gets the damage, hit point and direction for whatever the
                    // collider belongs to.
                    Npc.Damage(c, AttackDamage(), hitSpot, dir);
                    // Only free bodies are shoved. For example, a kick at HeightM 0.5 on 15 kg
                    // gives 1.5 × 5 × 1 × 1 = 7.5 m/s, while 150 kg hits the 0.15 floor and gets
                    // 1.125 m/s.
                    if (rb != null && !rb.isKinematic)
                    {
                        // kicks shove harder
                        float push = (act == SM64.ACT_JUMP_KICK ? 1.5f : 1f) * 5f * Mathf.Clamp(h / 0.5f, 0.35f, 3f)
                            * Mathf.Clamp(15f / Mathf.Max(rb.mass, 0.1f), 0.15f, 1.5f);
                        // VelocityChange applies the push regardless of mass, since mass was
                        // already folded into the formula.
                        rb.AddForce(dir * push, ForceMode.VelocityChange);
                    }
                }
            }
            else hitThisAttack.Clear();
            // hitting other Marios
            if ((act & SM64.ACT_FLAG_ATTACKING) != 0)
                foreach (var other in MarioMod.Marios)
                {
                    // Other characters are checked by distance, not physics. Their own
                    // invincibility timer blocks repeats, since hitThisAttack doesn't cover them.
                    if (ReferenceEquals(other, this) || !other.Alive || other.State.invincTimer != 0) continue;
                    // The hit point sits 0.4 of his height in front of his chest; another
                    // character whose center is within 0.6 of his height takes 3 wedges from a
                    // ground pound, else 2.
                    var c = body + FaceDir * (h * 0.4f);
                    if ((other.Center - c).magnitude < h * 0.6f)
                        other.Hurt(act == SM64.ACT_GROUND_POUND ? 3u : 2u, body, false);
                }
            // running into props bumps them along
            if (Grounded && state.forwardVelocity > 4f && (act & SM64.ACT_FLAG_ATTACKING) == 0)
            {
                // Only when running on the ground above 4 units of forward speed, and not
                // attacking.
                int nb = Physics.OverlapSphereNonAlloc(
                    body + FaceDir * (h * 0.35f), h * 0.3f, overlap, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < nb; i++)
                {
                    var c = overlap[i];
                    if (c == null || World.IsRig(c)) continue;
                    var rb = c.attachedRigidbody;
                    if (rb == null || rb.isKinematic || rb.GetInstanceID() == carriedId) continue;
                    // Push grows with speed up to 32 and shrinks above 8 kg. For example, at full
                    // speed on a 16 kg crate with HeightM 0.5 it is 0.6 / 2 = 0.3 m/s.
                    float push = (Mathf.Clamp01(state.forwardVelocity / 32f) * 0.6f
                        * Mathf.Clamp(h / 0.5f, 0.35f, 3f)
                        / Mathf.Max(1f, rb.mass / 8f));
                    rb.AddForce(FaceDir * push, ForceMode.VelocityChange);
                }
            }
            // jump on enemies
            if (!Grounded && state.vy < 0)
            {
                // Only while falling, and with a small sphere at his feet, so brushing an enemy's
                // side doesn't stomp.
                int m = Physics.OverlapSphereNonAlloc(Pos, h * 0.25f, overlap, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < m; i++)
                {
                    var c = overlap[i];
                    if (c == null || World.IsRig(c)) continue;
                    var brain = Npc.BrainOf(c);
                    if (brain == null) continue;
                    int bid = brain.GetInstanceID();
                    // An enemy still on cooldown is skipped.
                    if (stompCooldown.TryGetValue(bid, out float until) && Time.time < until) continue;
                    // The stomp point is directly under him at the top of the enemy's bounds.
                    var top = c.bounds.max;
                    var smTop = Space.ToSm(new Vector3(Pos.x, top.y, Pos.z));
                    // The native attack call decides whether the stomp connects, which also gives
                    // the bounce; otherwise the next candidate is tried.
                    if (!SM64.sm64_mario_attack(id, smTop.x, smTop.y, smTop.z, 0f)) continue;
                    stompCooldown[bid] = Time.time + 0.5f; // otherwise it would stomp every airborne tick
                    // Stomp damage is 2.5 times his size factor, clamped like AttackDamage but
                    // without the cap or action bonuses.
                    Npc.Damage(c, 2.5f * Mathf.Clamp(h / 0.5f, 0.6f, 3f), Pos, Vector3.down);
                    // At most one enemy is stomped per tick.
                    break;
                }
            }
            // getting hurt by fast-moving objects
            if (state.invincTimer == 0 && (state.action & (SM64.ACT_FLAG_INVULNERABLE | SM64.ACT_FLAG_INTANGIBLE)) == 0)
            {
                // A capsule from ankle to head height, 0.28 of his height in radius, catches
                // incoming objects; it is skipped while invincible or while either action bit in
                // the mask is set.
                var hp = Pos + Vector3.up * (h * 0.15f);
                var hh = Pos + Vector3.up * (h * 0.8f);
                // Objects held by the local player are skipped, so swinging a held prop at him
                // does not count here.
                int hn = Physics.OverlapCapsuleNonAlloc(hp, hh, h * 0.28f, overlap, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hn; i++)
                {
                    var c = overlap[i];
                    // Rig parts and items held by the local player never hurt him in this check.
                    if (c == null || World.IsRig(c) || HeldByLocalPlayer(c.transform)) continue;
                    var rb = c.attachedRigidbody;
                    if (rb == null) continue;
                    if (rb.GetInstanceID() == carriedId) continue; // what he's carrying
                    // the one he just threw passes through him for a bit too
                    if (rb.GetInstanceID() == thrownId && Time.time < thrownUntil) continue;
                    // The body's velocity at his center is used, so a spinning object's edge
                    // counts at its actual speed there.
                    var closing = rb.GetPointVelocity(body).magnitude;
                    if (closing < 3f) continue; // slow things don't hurt
                    // Under 3 m/s does nothing, 3–6 m/s is 1 wedge, 6–9 m/s is 2, and above 9 m/s
                    // is 3 wedges with knockback.
                    uint wedges = closing > 9f ? 3u : closing > 6f ? 2u : 1u; // faster = bigger owie
                    // Only the first fast object in the buffer hurts him each tick.
                    Hurt(wedges, c.bounds.center, closing > 9f); // big = launch him off his feet
                    break;
                }
            }
        }

        /// <summary>
        /// Any exception counts as not a player.
        /// </summary>
        private static bool IsAnyPlayer(Collider c)
        {
            // RigManager above the collider means a player body.
            try { return c.GetComponentInParent<RigManager>() != null; }
            catch { return false; }
        }

        // true if the transform belongs to something the local player is holding
        static bool HeldByLocalPlayer(Transform t)
        {
            // Both hands are checked, comparing against the held object's hierarchy root.
            try
            {
                foreach (var h in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
                {
                    if (h == null) continue;
                    var held = h.m_CurrentAttachedGO;
                    if (held == null) continue;
                    var root = held.transform.root;
                    // Either the transform lies under the held object's root or shares its root.
                    if (t.IsChildOf(root) || t.root == root) return true;
                }
            }
            catch { }
            return false;
        }

        // --- receiving damage (e.g. from gunfire) ---
        public void Hurt(uint wedges, Vector3 fromWorld, bool big)
        {
            // Wedges and a world-space source go to the native damage call, and big sets the
            // knockback flag.
            if (!Alive) return;
            var p = Space.ToSm(fromWorld);
            // The source position tells the native side which way to knock him back.
            SM64.sm64_mario_take_damage(id, wedges, big ? SM64.INT_SUBTYPE_BIG_KNOCKBACK : 0u, p.x, p.y, p.z);
        }

        // somebody's gun went off - if the shot line passes near him and nothing static
        //    is in the way, he takes a hit
        public void OnGunFired(Gun gun)
        {
            // A gun without a fire point is ignored.
            if (!Alive || gun == null) return;
            var fp = gun.firePointTransform;
            if (fp == null || HeldByLocalPlayer(gun.transform)) return; // the local player's own guns are ignored
            var o = fp.position;
            var dir = fp.forward;
            var t = Center;
            // along is the distance along the barrel to the point nearest his center; behind the
            // muzzle or more than 200 m away is a miss.
            float along = Vector3.Dot(t - o, dir);
            if (along < 0 || along > 200f) return;
            // The perpendicular miss distance must be within 0.35 of his height, and at least 0.05
            // m.
            if ((o + dir * along - t).magnitude > Mathf.Max(0.05f, HeightM * 0.35f)) return;
            // The wall ray stops 0.4 of his height short of his center, so his own surrounding
            // terrain doesn't count as cover.
            if (World.RaycastStatic(o, dir, along - HeightM * 0.4f, out _, true)) return; // it hit a wall first
            // A hit is always 2 wedges from the muzzle position, without knockback.
            Hurt(2, o, false);
        }

        // --- coins heal ---
        void CollectCoins()
        {
            // Coins live in a shared list across all characters, so the first one to reach a coin
            // takes it.
            var coins = Effects.Coins;
            if (coins.Count == 0) return;
            float r = HeightM * 0.6f;
            var c = Center;
            // The loop runs backward so RemoveAt doesn't skip entries; coins whose object was
            // destroyed elsewhere are pruned on the way.
            for (int i = coins.Count - 1; i >= 0; i--)
            {
                var cn = coins[i];
                // Entries whose object is gone are removed without healing.
                if (cn.go == null) { coins.RemoveAt(i); continue; }
                if ((cn.go.transform.position - c).magnitude > r) continue;
                UnityEngine.Object.Destroy(cn.go);
                coins.RemoveAt(i);
                // Each coin heals 4 through the native call and plays one of two sounds depending
                // on the swimming action bit.
                SM64.sm64_mario_heal(id, 4);
                // underwater coin sound while swimming
                SM64.sm64_play_sound_global((state.action & SM64.ACT_FLAG_SWIMMING) != 0 ? SM64.SOUND_COIN_WATER : SM64.SOUND_COIN);
            }
        }

        void UpdateUvsAndWings(int nv)
        {
            // remap colors onto the palette atlas; cap tiles get a normal-based shading
            // and wing tiles are moved to the second submesh
            wingTris.Clear();
            // Classification uses each triangle's first vertex for the plain test, but checks all
            // three vertices' u for the wing and cap columns.
            for (int t = 0; t < curTris; t++)
            {
                int v = t * 3;
                // u and tv are the native UVs of the triangle's first vertex.
                float u = uv[v * 2], tv = uv[v * 2 + 1];
                // Triangles whose first vertex UV is 0.999 or more on both axes are left out of
                // the wing and cap tests.
                bool plain = u < 0.999f || tv < 0.999f;
                // Wing triangles need all three u values at or past the fixed threshold; they get
                // their own submesh.
                bool wingTile = plain && u >= 0.8171819f && uv[(v + 1) * 2] >= 0.8171819f && uv[(v + 2) * 2] >= 0.8171819f;
                // Cap triangles are those with all three vertices in the first tile column. With
                // the metal flag set, every plain non-wing triangle gets cap shading.
                bool capTile = plain && !wingTile && ((state.flags & SM64.MARIO_METAL_CAP) != 0 || (u < TILE && uv[(v + 1) * 2] < TILE && uv[(v + 2) * 2] < TILE));
                for (int k = 0; k < 3; k++)
                {
                    int i = v + k;
                    float cu = uv[i * 2], cv = uv[i * 2 + 1];
                    if (capTile)
                    {
                        // the vertex normal picks where in the cap tile it samples
                        var n = nrm[i * 3];
                        var nu = nrm[i * 3 + 1];
                        // The cap UV comes from the normal: nx maps to 0.01..0.99 of the tile
                        // width and ny to 0.005..0.495 in v. A side-facing vertex samples the
                        // tile's edge and an up-facing one its top half.
                        cu = (-n * 0.49f + 0.5f) * TILE;
                        cv = (0.5f - nu * 0.49f) * 0.5f;
                    }
                    // The palette look turns each vertex color plus base UV into an atlas
                    // coordinate; other tiles keep their native UV as the base.
                    uUvs[i] = look.AtlasUv(col[i * 3], col[i * 3 + 1], col[i * 3 + 2], cu, cv);
                }
                // wingTris ends up in ascending order, which the merge walk below relies on.
                if (wingTile) wingTris.Add(t);
            }
            // Lets the look push any palette or atlas change it has pending.
            look.ApplyIfDirty();
            // Index buffers are rebuilt only when the number of wing triangles changes.
            if (wingTris.Count != lastWingCount)
            {
                lastWingCount = wingTris.Count;
                int wi = 0;
                // Walks every possible triangle slot while stepping through the sorted wing list
                // once.
                for (int t = 0; t < MAXV / 3; t++)
                {
                    // Wing triangles become degenerate zero indices in the main submesh, and
                    // others get the mirrored winding from BuildVisual.
                    bool wing = wi < wingTris.Count && wingTris[wi] == t;
                    if (wing) wi++;
                    int v = t * 3;
                    if (wing) { mainIdx[v] = 0; mainIdx[v + 1] = 0; mainIdx[v + 2] = 0; }
                    else { mainIdx[v] = v; mainIdx[v + 1] = v + 2; mainIdx[v + 2] = v + 1; }
                }
                // Six indices per wing triangle. With no wings it still allocates six zeros, a
                // degenerate placeholder so submesh 1 is never empty.
                int nw6 = Mathf.Max(1, wingTris.Count) * 6;
                wingIdx = new Il2CppStructArray<int>(nw6);
                for (int w = 0; w < wingTris.Count; w++)
                {
                    int v = wingTris[w] * 3;
                    // Each wing triangle is emitted in both windings, so it shows from both sides.
                    wingIdx[w * 6] = v; wingIdx[w * 6 + 1] = v + 2; wingIdx[w * 6 + 2] = v + 1;
                    wingIdx[w * 6 + 3] = v; wingIdx[w * 6 + 4] = v + 1; wingIdx[w * 6 + 5] = v + 2;
                }
                // Both submeshes are updated together so no triangle is drawn twice or lost.
                mesh.SetTriangles(mainIdx, 0);
                mesh.SetTriangles(wingIdx, 1);
            }
        }

        void UpdateVanishLook()
        {
            // vanish cap = the translucent material, swapped on cap pickup/loss.
            bool vanish = (state.flags & SM64.MARIO_VANISH_CAP) != 0;
            // Materials change only on transitions, and never after Destroy clears go.
            if (vanish == vanishShown || go == null) return;
            vanishShown = vanish;
            var mr = go.GetComponent<MeshRenderer>();
            var mats = new Il2CppReferenceArray<Material>(2);
            mats[0] = vanish ? look.GetVanishMaterial() : look.GetMaterial();
            mats[1] = look.GetWingMaterial();
            mr.sharedMaterials = mats;
        }

        // Extra override animations beyond what libsm64 plays by itself: a pose while held,
        // throw pose when let go, pickup pose right after picking something up, and
        // carrying poses while it's still in his hands.
        int OverrideAnim()
        {
            // Priority order: held in a hand, then the throw pose, then the pickup pose, then
            // carrying poses. -1 lets the native action animation play unchanged.
            if (heldBy != null) return SM64.ANIM_BEING_GRABBED;
            // Timers count down inside this method, once per tick and only while their branch is
            // reached.
            if (throwTimer > 0) { throwTimer -= TICK; return SM64.ANIM_THROW_LIGHT; }
            if (carried == null) return -1;
            // pickTimer only counts down while still carrying. HoldCarried's lift uses the same
            // timer, so the pose and the lift finish together.
            if (pickTimer > 0) { pickTimer -= TICK; return SM64.ANIM_PICK_UP_LIGHT; }
            // While either of these action bits is set, the carried object stays in his hands
            // without a carry pose.
            if ((state.action & (SM64.ACT_FLAG_ATTACKING | SM64.ACT_FLAG_SWIMMING)) != 0) return -1; // busy attacking or swimming
            if (!Grounded) return state.vy > 0 ? SM64.ANIM_JUMP_LIGHT : SM64.ANIM_FALL_LIGHT;
            if (state.forwardVelocity > 18f) return SM64.ANIM_RUN_LIGHT;
            if (state.forwardVelocity > 1.5f) return SM64.ANIM_WALK_LIGHT;
            return SM64.ANIM_IDLE_LIGHT;
        }

        // --- collectibles ---
        void CollectCaps()
        {
            // Caps are shared like coins; the pickup radius is 0.7 of his height.
            var caps = Effects.Caps;
            if (caps.Count == 0) return;
            float r = HeightM * 0.7f;
            // The loop runs backward for safe removal, and destroyed entries are pruned.
            for (int i = caps.Count - 1; i >= 0; i--)
            {
                var c = caps[i];
                if (c.go == null) { caps.RemoveAt(i); continue; }
                if ((c.go.transform.position - Center).magnitude > r) continue;
                UnityEngine.Object.Destroy(c.go);
                caps.RemoveAt(i);
                // Unknown cap types map to 0 and are consumed without effect.
                uint flag = CapFlag(c.type);
                // Cap music plays only when the preference is on; otherwise the cap is given
                // silently.
                if (flag != 0) SM64.sm64_mario_give_cap(id, flag, 0, MarioMod.prefCapMusic.Value ? (byte)1 : (byte)0);
            }
        }

        /// <summary>
        /// Other cap types map to 0, meaning no cap.
        /// </summary>
        static uint CapFlag(CapType c) => c switch
        {
            CapType.Vanish => SM64.MARIO_VANISH_CAP,
            CapType.Metal => SM64.MARIO_METAL_CAP,
            CapType.Wing => SM64.MARIO_WING_CAP,
            _ => 0
        };

        /// <summary>
        /// Gives the cap selected in MarioMod.Cap; music plays only when requested, for the
        /// controlled one, with the preference on.
        /// </summary>
        public void ApplyCap(bool music)
        {
            if (!Alive) return;
            uint flag = CapFlag(MarioMod.Cap);
            // flag 0 means no cap is configured and nothing is sent.
            if (flag != 0) SM64.sm64_mario_give_cap(id, flag, 0,
                music && controlled && MarioMod.prefCapMusic.Value ? (byte)1 : (byte)0);
        }

        void KeepCap()
        {
            // put the cap back on, and give the endless cap extra time while it's still running
            if (state.health >= 0x100 && (state.flags & (SM64.MARIO_CAP_ON_HEAD | SM64.MARIO_CAP_IN_HAND)) == 0) SM64.sm64_mario_restore_cap(id);
            // The rest applies only when an infinite cap of a real type is configured and he has
            // at least one wedge.
            uint flag = CapFlag(MarioMod.Cap);
            // While he is dead, the cap is neither refreshed nor reapplied.
            if (flag == 0 || !MarioMod.prefInfiniteCap.Value || state.health < 0x100) return;
            // If the cap ran out or was lost, it is reapplied silently instead of extended.
            if ((state.flags & flag) == 0) { ApplyCap(false); return; }
            // Otherwise the timer is extended by 1 every tick, so it never expires.
            SM64.sm64_mario_extend_cap(id, 1);
        }

        // --- teleport ---

        public void TeleportTo(Vector3 p)
        {
            // Terrain is always reloaded for the controlled one, and for others only when the
            // point is beyond ReloadDistance from the load center.
            if (!Alive) return;
            // load the terrain at the destination first
            if (controlled || (p - World.I.LoadCenter).magnitude > World.I.ReloadDistance)
                World.I.ReloadStatic(p, true);
            // He lands 2 sm64 units above the point with all motion zeroed; state is set too so
            // Pos is right before the next tick.
            var sm = Space.ToSm(p);
            SM64.sm64_set_mario_position(id, sm.x, sm.y + 2f, sm.z);
            SM64.sm64_set_mario_velocity(id, 0f, 0f, 0f);
            SM64.sm64_set_mario_forward_velocity(id, 0);
            state.px = sm.x; state.py = sm.y + 2f; state.pz = sm.z;
            // The ground reference is dropped so ApplyRiding can't drag him back toward the old
            // platform.
            groundRef = null;
            // The current vertices are copied over the previous ones so the next frames don't
            // stretch the mesh from the old spot.
            System.Array.Copy(curPos, prevPos, curPos.Length); // don't interpolate a teleport
        }

        /// <summary>
        /// Uses the same spawn placement as a fresh spawn in front of the player.
        /// </summary>
        public void TeleportToPlayer()
        {
            TeleportTo(PickSpawnPoint());
        }

        public void Heal()
        {
            // Sets full health, 8 wedges.
            if (Alive) SM64.sm64_set_mario_health(id, 0x880);
        }

        // --- floating origin ---

        public void OnRebase(float dx, float dy, float dz)
        {
            // The mesh object follows the new origin, and subtracting the delta from all
            // sm64-space data keeps him at the same world spot.
            if (go != null) go.transform.position = Space.O;
            if (!Alive) return;
            // dx, dy, dz are the origin shift in sm64 units; the native position is rewritten to
            // match.
            state.px -= dx; state.py -= dy; state.pz -= dz;
            SM64.sm64_set_mario_position(id, state.px, state.py, state.pz);
            // Both vertex buffers are shifted, nine floats per triangle, so interpolation across
            // the rebase doesn't jump.
            for (int i = 0; i < curTris * 9; i += 3) { curPos[i] -= dx; curPos[i + 1] -= dy; curPos[i + 2] -= dz; }
            for (int i = 0; i < prevTris * 9; i += 3) { prevPos[i] -= dx; prevPos[i + 1] -= dy; prevPos[i + 2] -= dz; }
        }

        // --- interpolated render ---
        private void Render(float alpha)
        {
            // Nothing is drawn when the visual was never built or has been destroyed.
            if (mesh == null) return;
            int nv = curTris * 3;
            // Interpolation only works vertex-for-vertex when both ticks have the same triangle
            // count; otherwise the newest positions are shown as they are.
            bool interp = prevTris == curTris;
            // first person - collapse any triangle that comes within 55 sm64 units of the player's head
            bool fpHat = controlled && MarioMod.Cam == CamMode.FirstPerson && BoneLib.Player.Head != null;
            Vector3 head = Vector3.zero;
            // The head is converted to sm64 units, the space the 55-unit radius is measured in.
            if (fpHat) head = Space.ToSm(BoneLib.Player.Head.position);

            // Min and max accumulate in native coordinates and are turned into the mesh bounds
            // below.
            float mnx = float.MaxValue, mny = float.MaxValue, mnz = float.MaxValue;
            float mxx = float.MinValue, mxy = float.MinValue, mxz = float.MinValue;
            for (int i = 0; i < nv; i++)
            {
                int o = i * 3;
                float x = curPos[o], y = curPos[o + 1], z = curPos[o + 2];
                // Linear blend: with alpha 0.4 a vertex that moved from 10 to 20 is drawn at 14.
                if (interp) { x = prevPos[o] + (x - prevPos[o]) * alpha; y = prevPos[o + 1] + (y - prevPos[o + 1]) * alpha; z = prevPos[o + 2] + (z - prevPos[o + 2]) * alpha; }
                // x is negated into Unity's handedness, which is why BuildVisual reversed every
                // triangle's winding.
                uVerts[i] = new Vector3(-x, y, z);
                if (x < mnx) mnx = x; if (x > mxx) mxx = x;
                if (y < mny) mny = y; if (y > mxy) mxy = y;
                if (z < mnz) mnz = z; if (z > mxz) mxz = z;
            }
            // Normals only change per tick, so they are converted only on the frame after a tick.
            if (newTick)
            {
                for (int i = 0; i < nv; i++)
                {
                    int o = i * 3;
                    uNormals[i] = new Vector3(-nrm[o], nrm[o + 1], nrm[o + 2]);
                }
            }
            if (fpHat)
            {
                // Whole triangles are collapsed onto their first vertex when any vertex lies
                // within 55 units of the head, giving zero-area triangles that draw nothing.
                for (int t = 0; t < curTris; t++)
                {
                    // a whole tri gets collapsed at once, if any vertex is near the head
                    bool nearHead = false;
                    for (int k = 0; k < 3 && !nearHead; k++)
                    {
                        var vi = uVerts[t * 3 + k];
                        // The stored x is negated back so the distance is measured in native sm64
                        // space.
                        float ex = -vi.x - head.x, ey = vi.y - head.y, ez = vi.z - head.z;
                        if (ex * ex + ey * ey + ez * ez < 55f * 55f) nearHead = true;
                    }
                    if (!nearHead) continue;
                    // All three corners are set to the first vertex, so nothing is drawn for that
                    // triangle.
                    var first = uVerts[t * 3];
                    uVerts[t * 3 + 1] = first; uVerts[t * 3 + 2] = first;
                }
            }

            // collapse the unused tail of the buffer onto the last vertex
            var last = nv > 0 ? uVerts[nv - 1] : Vector3.zero;
            // Vertices past the used count are collapsed into zero-area triangles. Only the span
            // used last frame is rewritten, and the whole buffer only once on the first render.
            int fill = Mathf.Max(lastFilled, nv);
            for (int i = nv; i < fill; i++) uVerts[i] = last;
            // On the first render, lastFilled is 0 and the entire buffer beyond nv is filled once.
            if (lastFilled == 0) for (int i = nv; i < MAXV; i++) uVerts[i] = last;
            // At least 1 is stored so the full-buffer fill above never repeats.
            lastFilled = Mathf.Max(nv, 1);
            // Positions are uploaded every frame, while normals and UVs only after a tick.
            mesh.vertices = uVerts;
            // newTick is cleared here, so later frames before the next tick skip these uploads.
            if (newTick)
            {
                mesh.normals = uNormals;
                mesh.uv = uUvs;
                newTick = false;
            }
            if (nv > 0)
            {
                // bounds in mesh-local (sm64) space, padded a little
                var mid = new Vector3(-(mnx + mxx) * 0.5f, (mny + mxy) * 0.5f, (mnz + mxz) * 0.5f);
                // Bounds are set by hand to the vertex box with 40 units of padding, with the
                // center's x negated like the vertices, so culling fits the animated body.
                mesh.bounds = new Bounds(mid, new Vector3(mxx - mnx, mxy - mny, mxz - mnz) + Vector3.one * 40f);
            }
            // The light-probe anchor tracks his center every frame.
            if (anchor != null) anchor.transform.position = Center;
        }

        private void UpdateShadowAndMeter(float dt)
        {
            float h = HeightM;
            if (shadow != null)
            {
                // The shadow ray reaches up to 12 of his heights down; with nothing below, the
                // shadow is hidden.
                bool grounded = World.RaycastMario(Center, Vector3.down, h * 12f, out var hit);
                shadow.SetActive(grounded);
                if (grounded)
                {
                    // Height of the feet above the ground, never negative.
                    float gap = Mathf.Max(0, Pos.y - hit.point.y);
                    // Radius shrinks with height, down to 35% at six heights up. For example, at
                    // three heights the factor is 0.5, so s = 0.18 of his height.
                    float s = h * 0.36f * Mathf.Clamp(1f - gap / (h * 6f), 0.35f, 1f); // shrinks as he goes up
                    // Lifted slightly off the surface along its normal so it doesn't z-fight with
                    // the ground.
                    shadow.transform.position = hit.point + hit.normal * Mathf.Max(0.002f, h * 0.01f);
                    // Tilted to the surface normal; the extra 90° turns the quad to lie flat.
                    shadow.transform.rotation = Quaternion.FromToRotation(Vector3.up, hit.normal) * Quaternion.Euler(90, 0, 0);
                    shadow.transform.localScale = new Vector3(s * 2f, s * 2f, 1f);
                }
            }
            if (meter != null)
            {
                // shown while hurt, and for a few seconds after the wedge count changes
                int nw = Mathf.Clamp(state.health >> 8, 0, 8);
                // Wedges are health >> 8, clamped to 0..8. A change restarts a 3 s flash, except
                // the very first assignment.
                if (nw != shownWedges)
                {
                    if (shownWedges >= 0) meterTimer = 3f;
                    shownWedges = nw;
                    Effects.SetMeterFrame(meterMesh, nw);
                }
                // meterTimer counts down with frame time and may go negative, which is harmless
                // since only > 0 is tested.
                meterTimer -= dt;
                // Shown while below full health or during the flash, when the health preference is
                // on, and never for the controlled one in first person.
                bool show = MarioMod.prefShowHealth.Value && (nw < 8 || meterTimer > 0)
                    && (!controlled || MarioMod.Cam != CamMode.FirstPerson);
                meter.SetActive(show);
                if (show && BoneLib.Player.Head != null)
                {
                    // It floats 1.35 of his height above his feet.
                    meter.transform.position = Pos + Vector3.up * (h * 1.35f);
                    // It is rotated so its forward axis points away from the player's head.
                    meter.transform.rotation = Quaternion.LookRotation(meter.transform.position - BoneLib.Player.Head.position);
                    float m = Mathf.Max(0.06f, h * 0.45f); // whole-meter size, in Unity metres
                    // Overall size is 0.45 of his height, at least 0.06 m, with a fixed
                    // width-to-height ratio.
                    meter.transform.localScale = new Vector3(m * 40f / 47f, m, m);
                }
            }
        }

        // --- Follow cam ---
        // moves the player's rig so their view follows Mario
        void FollowCamera()
        {
            // Third person leaves the player's view alone; the other modes pull the rig toward a
            // target position.
            CamMode cam = MarioMod.Cam;
            if (cam == CamMode.ThirdPerson) return;  // the player's own view, nothing to move
            var rm = BoneLib.Player.RigManager;
            var head = BoneLib.Player.Head;
            if (rm == null || head == null) return;
            Vector3 fp; // the rig's feet
            // Without a readable feet transform the camera isn't moved this frame.
            try { fp = BoneLib.Player.PhysicsRig.feet.transform.position; }
            catch { return; }

            Vector3 want;
            float stiff; // how hard it pulls toward the target (1/s)
            if (cam == CamMode.FirstPerson)
            {
                // put the player's head at Mario's eye height
                want = Pos + Vector3.up * (120f / Space.S) - (head.position - fp);
                // The rig's target is set so the head lands 120 sm64 units above his feet. It is
                // never let below his feet level, and a stiff pull keeps the view locked to him.
                if (want.y < Pos.y) want.y = Pos.y;
                stiff = 25f;
            }
            else
            {
                // chase camera behind him; while flying, it follows his facing and sits a bit higher
                bool orbit = state.action == SM64.ACT_FLYING;
                var fwd = orbit ? FaceDir : HeadFlatForward();
                // The chase distance is 2.6 of his height while walking and 3.5 while flying, at
                // least 1.6 m; when flying the camera is also lifted and follows his facing.
                float d = Mathf.Max(1.6f, HeightM * (orbit ? 3.5f : 2.6f));
                // Behind him along the chosen forward, so he stays in front of the camera.
                want = Pos - fwd * d + (orbit ? Vector3.up * HeightM * 0.6f : Vector3.zero);
                var tgt = Center;
                var eye = want + Vector3.up * (HeightM * 0.45f);
                // Static geometry between him and the eye pulls the camera to 0.3 m in front of
                // the hit, keeping him visible.
                if (World.RaycastMario(tgt, (eye - tgt).normalized, (eye - tgt).magnitude, out var blk))
                    want = blk.point - (eye - tgt).normalized * 0.3f - Vector3.up * (HeightM * 0.45f);
                stiff = 8f;
            }

            // The smoothed point starts at the rig's feet so the first frame doesn't snap.
            if (!camFollowInit) { camFollow = fp; camFollowInit = true; }
            // Exponential smoothing independent of frame rate. For example, at stiffness 8 and 90
            // fps, k is about 0.085 per frame.
            float k = 1f - Mathf.Exp(-stiff * Time.deltaTime); // framerate-independent pull
            camFollow = Vector3.Lerp(camFollow, want, k);
            // The rig is only teleported when more than 2 cm off (0.0004 is 0.02 squared),
            // avoiding constant tiny teleports.
            if ((camFollow - fp).sqrMagnitude > 0.0004f) rm.Teleport(camFollow, true);
        }

        /// <summary>
        /// Safe to call more than once: each resource is checked or reset before release. The
        /// native id and probe are freed before the Unity objects and unmanaged buffers.
        /// </summary>
        public void Destroy()
        {
            if (controlled)
            {
                UnlockPlayerMovement();
                HideAvatar(false);
                // stop any cap music that's still playing
                try
                {
                    // Any playing background music is stopped, except when the query returns 0 or
                    // 0xFFFF.
                    ushort cur = SM64.sm64_get_current_background_music();
                    if (cur != 0 && cur != 0xFFFF)
                        SM64.sm64_stop_background_music(cur);
                }
                catch { }
            }
            // The carried body gets its physics back before the character disappears.
            ReleaseCarried();
            // The collision probe goes before the native character so nothing is left in the
            // native world.
            World.DeleteProbe(ref probeObj);
            // id is set to -1 so Alive turns false and every other method stops touching the
            // native side.
            if (id >= 0) { SM64.sm64_mario_delete(id); id = -1; }
            foreach (var g in new[] { go, anchor, shadow, meter }) if (g != null) UnityEngine.Object.Destroy(g);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (meterMesh != null) UnityEngine.Object.Destroy(meterMesh);
            go = anchor = shadow = meter = null; mesh = null;
            // The unmanaged buffers exist from construction even if creation failed, so they are
            // freed here; resetting geo keeps a second call from freeing them twice.
            if (geo.position != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(geo.position); Marshal.FreeHGlobal(geo.normal);
                Marshal.FreeHGlobal(geo.color); Marshal.FreeHGlobal(geo.uv);
                geo = default;
            }
        }
        /// <summary>
        /// One overlap buffer shared by every instance. Each query overwrites it and results are
        /// capped at 64 colliders, which works because every query is consumed before the next one
        /// runs.
        /// </summary>
        private static readonly Il2CppReferenceArray<Collider> overlap = new(64);
    }
}

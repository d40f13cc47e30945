/*
 * Declares the P/Invoke surface of the native sm64 library: the structs it marshals, the callback
 * signatures it accepts, the exported functions, and the action, sound, animation and flag
 * constants used with them. A caller registers callbacks, initialises the library from ROM bytes,
 * and loads static level surfaces and surface objects. It then creates a Mario by position and
 * drives it each frame with Inputs, reading back MarioState and geometry. The int id from
 * sm64_mario_create is what every per-Mario call takes, and remote copies are drawn by feeding a
 * pose back into the puppet renderer.
 */
using System;
using System.Runtime.InteropServices;

namespace MarioBL;

public static class SM64
{
    /// <summary>
    /// Every DllImport below uses this name, so all entry points must come from the same loaded
    /// native library.
    /// </summary>
    private const string L = "sm64"; // native DLL name

    /// <summary>
    /// Geometry arrays behind GeometryBuffers must hold this many triangles, because the native
    /// side writes through those pointers without knowing their length.
    /// </summary>
    public const int GEO_MAX_TRIANGLES = 1024;
    /// <summary>
    /// Texture dimensions that the buffer passed as outTexture to sm64_global_init is expected to
    /// cover.
    /// </summary>
    public const int TEX_W = 704;
    public const int TEX_H = 64;

    // ── Marshalled structs ──────────────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential)]
    public struct MarioState
    {
        /// <summary>
        /// Sequential layout means field order and types must mirror the native struct exactly;
        /// reordering or widening a field shifts every later field.
        /// </summary>
        public float   px, py, pz;        // position
        public float   vx, vy, vz;        // velocity
        public float   faceAngle;         // Y euler angle
        public float   forwardVelocity;
        /// <summary>
        /// Health is a short here, but sm64_set_mario_health takes a ushort, so the caller converts
        /// between the two.
        /// </summary>
        public short   health;
        /// <summary>
        /// Tested against the ACT_FLAG_* masks below by bitwise AND.
        /// </summary>
        public uint    action;            // current Mario action
        /// <summary>
        /// animID, animFrame and flags line up with the parameters of sm64_mario_puppet_render, so
        /// a received MarioState can be replayed on a remote copy.
        /// </summary>
        public int     animID;            // current animation ID
        public short   animFrame;
        public uint    flags;             // MARIO_* flags
        public uint    particleFlags;
        public short   invincTimer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Inputs
    {
        /// <summary>
        /// Buttons are bytes rather than bool because a bool field in a marshalled struct defaults
        /// to a four-byte value, which would break the layout.
        /// </summary>
        public float camLookX, camLookZ;  // camera facing toward Mario
        public float stickX, stickY;      // analog stick [-1, 1]
        public byte  buttonA;             // jump
        public byte  buttonB;             // punch/kick
        public byte  buttonZ;             // crouch
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GeometryBuffers
    {
        /// <summary>
        /// The pointers must reference memory that stays fixed while a tick or render call writes
        /// to it.
        /// </summary>
        public IntPtr position;
        public IntPtr normal;
        public IntPtr color;
        public IntPtr uv;
        /// <summary>
        /// Tells how many of the up to GEO_MAX_TRIANGLES triangles in the buffers were filled this
        /// call.
        /// </summary>
        public ushort numTrianglesUsed;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ObjectTransform
    {
        /// <summary>
        /// Places a SurfaceObject in the world.
        /// </summary>
        public float px, py, pz;          // position
        public float rx, ry, rz;          // euler angles
    }

    // Collision surface — layout must match the native Surface struct
    [StructLayout(LayoutKind.Sequential)]
    public struct Surface
    {
        /// <summary>
        /// type, force and terrain come before the vertices, so the vertex ints start after these
        /// three 16-bit fields.
        /// </summary>
        public short    type;
        public short    force;
        public ushort   terrain;
        /// <summary>
        /// Vertices are integer coordinates, so level geometry is converted from float before
        /// loading.
        /// </summary>
        public int      v0x, v0y, v0z;
        public int      v1x, v1y, v1z;
        public int      v2x, v2y, v2z;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SurfaceObject
    {
        /// <summary>
        /// Embedded by value, so its six floats sit inline at the start of this struct.
        /// </summary>
        public ObjectTransform transform;
        public uint            surfaceCount;
        /// <summary>
        /// Must point at surfaceCount contiguous Surface values that stay pinned for the duration
        /// of sm64_surface_object_create.
        /// </summary>
        public IntPtr          surfaces;   // Surface* — pointer to array
    }

    // ── Delegate types ──
    /// <summary>Callback: void func(uint32_t soundBits, const float* pos)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PlaySoundFn(uint soundBits, IntPtr pos);

    /// <summary>Callback: void func(const char* msg)</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DebugPrintFn(IntPtr msg);

    // ── DllImports ──────────────────────────────────────────────────────────

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_register_play_sound_function(IntPtr fn);

    /// <summary>
    /// These register calls take raw pointers, so a callback delegate must be turned into a
    /// function pointer and kept referenced, otherwise the garbage collector can free it while
    /// native code still calls it.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_register_debug_print_function(IntPtr fn);

    /// <summary>
    /// Both pointers must stay pinned during the call.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void sm64_global_init(byte* rom, byte* outTexture);

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_global_terminate();

    /// <summary>
    /// Takes the same ROM bytes as global init.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void sm64_audio_init(byte* rom);

    /// <summary>
    /// audioBuffer must be pinned and large enough for the samples the native side writes into it.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe uint sm64_audio_tick(uint numQueuedSamples,
        uint numDesiredSamples, short* audioBuffer);

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_set_sound_volume(float vol);

    /// <summary>
    /// Expects count Surface values laid out back to back.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void sm64_static_surfaces_load(Surface* surfaces, uint count);

    /// <summary>
    /// The returned id is the handle that sm64_surface_object_delete takes.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe uint sm64_surface_object_create(SurfaceObject* obj);

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_surface_object_delete(uint id);

    /// <summary>
    /// The returned id is passed to every per-Mario call below and to sm64_mario_delete.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sm64_mario_create(float x, float y, float z);

    /// <summary>
    /// Reads inputs and writes both outputs in one call.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void sm64_mario_tick(int id, Inputs* inputs,
        MarioState* outState, GeometryBuffers* outBuffers);

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_mario_delete(int id);

    /// <summary>
    /// Takes an ACT_* value like the action field of MarioState.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_set_mario_action(int id, uint action);

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_set_mario_position(int id, float x, float y, float z);

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_set_mario_faceangle(int id, float y);

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_set_mario_velocity(int id, float x, float y, float z);

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_set_mario_forward_velocity(int id, float v);

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_set_mario_health(int id, ushort health);

    /// <summary>Set invincibility timer.</summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_set_mario_invincibility(int id, short timer);

    /// <summary>Give Mario a power cap. capFlag: SM64.MARIO_VANISH_CAP / MARIO_METAL_CAP / MARIO_WING_CAP</summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_mario_interact_cap(
        int id, uint capFlag, ushort capTime, byte playMusic);

    /// <summary>
    /// Takes no cap flag, only a duration.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_mario_extend_cap(
        int id, ushort capTime);

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_stop_background_music(ushort seqId);

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort sm64_get_current_background_music();

    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_set_mario_water_level(int id, int level);

    /// <summary>
    /// healCounter is a byte, so it is limited to 0 to 255.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_mario_heal(int id, byte healCounter);

    /// <summary>
    /// Without I1 the bool would be read as a four-byte value, so stray upper bytes in the native
    /// return register could turn false into true.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool sm64_mario_attack(int id, float x, float y, float z, float hitboxHeight);

    /// <summary>
    /// Takes int sound bits, matching the type of the SOUND_* constants.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_play_sound_global(int soundBits);

    // ── Puppet rendering ────────────────────────────────────────────────────

    /// <summary>Render a non-physical (remote) Mario from the given pose and animation data.</summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void sm64_mario_puppet_render(int id,
        float x, float y, float z, float faceYaw,
        int animID, short animFrame, uint flags, GeometryBuffers* outBuffers);

    /// <summary>Render Mario with the given animation for one frame.</summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void sm64_mario_render_with_anim(int id, int animID,
        byte restart, GeometryBuffers* outBuffers);

    /// <summary>Returns nonzero when an override animation has finished.</summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sm64_mario_override_anim_done(int id);

    /// <summary>Give Mario a power cap.</summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_mario_give_cap(int id, uint capFlag, ushort capTime, byte playMusic);

    /// <summary>Restore Mario's cap state.</summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_mario_restore_cap(int id);

    /// <summary>
    /// Takes a damage amount, a subtype such as INT_SUBTYPE_BIG_KNOCKBACK, and a world position.
    /// </summary>
    [DllImport(L, CallingConvention = CallingConvention.Cdecl)]
    public static extern void sm64_mario_take_damage(int id, uint damage, uint subtype,
        float x, float y, float z);

    // ── SM64 constants ──────────────────────────────────────────────────────
    // Actions bits
    public const uint ACT_FREEFALL          = 0x0100088Cu; // 16779404
    /// <summary>
    /// Masks are tested with AND: ACT_FREEFALL ends in 0x88C, and 0x88C &amp; 0x800 is 0x800, so
    /// freefall counts as airborne.
    /// </summary>
    public const uint ACT_FLAG_AIR          = 0x00000800u; // 2048
    public const uint ACT_FLAG_INTANGIBLE   = 0x00001000u; // 4096
    public const uint ACT_FLAG_INVULNERABLE = 0x00020000u; // 131072
    /// <summary>
    /// ACT_GROUND_POUND contains 0x00800000 and 0x00000800, so it tests as both attacking and
    /// airborne.
    /// </summary>
    public const uint ACT_FLAG_ATTACKING    = 0x00800000u; // 8388608
    /// <summary>
    /// ACT_FLYING contains 0x00080000, so it also passes this mask, along with the attacking and
    /// air masks.
    /// </summary>
    public const uint ACT_FLAG_DIVING       = 0x00080000u; // 524288
    public const uint ACT_GROUND_POUND      = 0x008008A9u; // 8390825
    public const uint ACT_JUMP_KICK         = 0x018008ACu; // 25168044
    /// <summary>
    /// Passed as the subtype of sm64_mario_take_damage.
    /// </summary>
    public const uint INT_SUBTYPE_BIG_KNOCKBACK = 8u;
    /// <summary>Flying action.</summary>
    public const uint ACT_FLYING            = 0x10880899u; // 277350553
    /// <summary>Swimming action flag.</summary>
    public const uint ACT_FLAG_SWIMMING     = 0x00002000u; // 8192

    // Sound bits
    public const int SOUND_COIN       = 0x38118081; // 940671105
    /// <summary>
    /// Differs from SOUND_COIN only in the 0x10000 bit.
    /// </summary>
    public const int SOUND_COIN_WATER = 0x38128081; // 940736641

    // Animation IDs
    public const int ANIM_WALK_LIGHT      = 22;   // 0x16
    /// <summary>
    /// Passed as the animID of the render calls, or compared with MarioState.animID.
    /// </summary>
    public const int ANIM_RUN_LIGHT       = 23;   // 0x17
    public const int ANIM_IDLE_LIGHT      = 63;   // 0x3F
    public const int ANIM_JUMP_LIGHT      = 65;   // 0x41
    public const int ANIM_FALL_LIGHT      = 67;   // 0x43
    public const int ANIM_THROW_LIGHT     = 82;   // 0x52
    public const int ANIM_PICK_UP_LIGHT   = 107;  // 0x6B
    public const int ANIM_BEING_GRABBED   = 88;   // 0x58

    // MARIO_* flags
    public const uint MARIO_VANISH_CAP  = 0x0002; // invisible
    /// <summary>
    /// Tested against MarioState.flags by bitwise AND.
    /// </summary>
    public const uint MARIO_CAP_ON_HEAD = 0x0010; // cap on head
    public const uint MARIO_CAP_IN_HAND = 0x0020; // cap in hand

    // Extra cap state flags
    public const uint MARIO_METAL_CAP   = 0x0004; // metal cap
    /// <summary>
    /// Cap flags are single bits, so they can be passed as capFlag or combined with the other
    /// MARIO_* flags.
    /// </summary>
    public const uint MARIO_WING_CAP    = 0x0008; // wing cap
}

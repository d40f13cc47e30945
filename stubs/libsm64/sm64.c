/*
 * Stand-in for the native sm64 library, written for this project. It is not the game engine and
 * needs no ROM: the rom pointer is ignored and the 704x64 texture atlas is generated. It keeps the
 * collision triangles it is given (static ones and surface objects), moves up to 64 characters
 * with plain rules (walk, jump, gravity, floors, walls, ceilings, punch, kick, ground pound,
 * crouch, swim, damage with knockback, caps with timers), plays a short tone for each sound
 * through sm64_audio_tick, and writes a small figure of coloured boxes as the geometry.
 * Units as the mod expects: y up, 30 ticks a second, the figure about 160 units tall.
 * Build: cc -shared -fPIC -O2 -o sm64.dll sm64.c -lm
 */
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))

/* ---- structs shared with SM64.cs (Sequential, natural alignment) ---- */
typedef struct { float pos[3], vel[3], faceAngle, forwardVelocity; int16_t health; uint32_t action;
    int32_t animID; int16_t animFrame; uint32_t flags, particleFlags; int16_t invincTimer; } MarioState;
typedef struct { float camLookX, camLookZ, stickX, stickY; uint8_t buttonA, buttonB, buttonZ; } Inputs;
typedef struct { float *position, *normal, *color, *uv; uint16_t numTrianglesUsed; } Geometry;
typedef struct { int16_t type, force; uint16_t terrain; int32_t vertices[3][3]; } Surface;
typedef struct { float position[3], eulerRotation[3]; } ObjectTransform;
typedef struct { ObjectTransform transform; uint32_t surfaceCount; Surface *surfaces; } SurfaceObject;

/* ---- action flag bits the mod tests, and the actions chosen here ---- */
#define F_AIR 0x800u
#define F_SWIM 0x2000u
#define F_INTANGIBLE 0x1000u
#define F_INVULNERABLE 0x20000u
#define F_ATTACK 0x800000u
#define ACT_IDLE 0x00000001u
#define ACT_WALK 0x00000002u
#define ACT_CROUCH 0x00000003u
#define ACT_PUNCH (0x04u | F_ATTACK)
#define ACT_JUMP (0x05u | F_AIR)
#define ACT_KICK 0x018008ACu /* the jump kick: air and attacking */
#define ACT_SWIM (0x07u | F_SWIM)
#define ACT_KNOCK (0x08u | F_AIR | F_INVULNERABLE)
#define ACT_DYING (0x09u | F_INTANGIBLE | F_INVULNERABLE)
#define ACT_FREEFALL 0x0100088Cu
#define ACT_POUND 0x008008A9u
/* animation ids: the mod's own where it names one, plain numbers for the rest */
enum { A_WALK = 22, A_RUN = 23, A_IDLE = 63, A_JUMP = 65, A_FALL = 67, A_THROW = 82, A_GRABBED = 88,
    A_PICKUP = 107, A_PUNCH = 120, A_KICK, A_CROUCH, A_POUND, A_SWIM, A_HURT, A_DYING };
#define CAP_ON_HEAD 0x10u
#define CAP_IN_HAND 0x20u
#define POWER_CAPS 0x0Eu /* vanish 2, metal 4, wing 8 */
#define SND_JUMP 0x24008081u
#define SND_HURT 0x240A8081u
#define MAXM 64
#define MAXTRI 1024
#define RADIUS 50.0f
#define TONE 6400 /* 0.2 s at 32 kHz */
#define PI 3.14159265f

/* ---- small vector helpers ---- */
static void sub(float o[3], const float a[3], const float b[3]) { for (int i = 0; i < 3; i++) o[i] = a[i] - b[i]; }
static float dot(const float a[3], const float b[3]) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
static void cross(float o[3], const float a[3], const float b[3])
{
    o[0] = a[1] * b[2] - a[2] * b[1]; o[1] = a[2] * b[0] - a[0] * b[2]; o[2] = a[0] * b[1] - a[1] * b[0];
}
static float norm(float v[3]) { float l = sqrtf(dot(v, v)); if (l > 1e-9f) for (int i = 0; i < 3; i++) v[i] /= l; return l; }
static void rotx(float p[3], float a) { float c = cosf(a), s = sinf(a), y = p[1] * c - p[2] * s; p[2] = p[1] * s + p[2] * c; p[1] = y; }
static void roty(float p[3], float a) { float c = cosf(a), s = sinf(a), x = p[0] * c + p[2] * s; p[2] = -p[0] * s + p[2] * c; p[0] = x; }
static void rotz(float p[3], float a) { float c = cosf(a), s = sinf(a), x = p[0] * c - p[1] * s; p[1] = p[0] * s + p[1] * c; p[0] = x; }

/* ---- collision: triangles with the normal cross(v1-v0, v2-v1), classified by its y ---- */
enum { FLOOR, WALL, CEIL };
typedef struct { float v[3][3], n[3]; int kind; } Tri;
typedef struct { uint32_t id; int n; Tri *t; } Obj;
static Tri *statics; static int nstatics;
static Obj *objs; static int nobjs; static uint32_t nextObj = 1;

/* Copies a surface, turned by the transform (euler degrees applied z, x, y) and moved; 0 if degenerate. */
static int make_tri(Tri *t, const Surface *s, const ObjectTransform *tf)
{
    float e1[3], e2[3];
    for (int i = 0; i < 3; i++)
    {
        for (int a = 0; a < 3; a++) t->v[i][a] = (float)s->vertices[i][a];
        if (!tf) continue;
        rotz(t->v[i], tf->eulerRotation[2] * PI / 180); rotx(t->v[i], tf->eulerRotation[0] * PI / 180);
        roty(t->v[i], tf->eulerRotation[1] * PI / 180);
        for (int a = 0; a < 3; a++) t->v[i][a] += tf->position[a];
    }
    sub(e1, t->v[1], t->v[0]); sub(e2, t->v[2], t->v[1]); cross(t->n, e1, e2);
    if (norm(t->n) < 1e-6f) return 0;
    t->kind = t->n[1] >= 0.5f ? FLOOR : t->n[1] <= -0.5f ? CEIL : WALL;
    return 1;
}

static int load_tris(Tri **out, const Surface *s, uint32_t count, const ObjectTransform *tf)
{
    int n = 0;
    *out = count ? malloc(count * sizeof(Tri)) : NULL;
    for (uint32_t i = 0; i < count; i++) n += make_tri(*out + n, s + i, tf);
    return n;
}

/* List l: -1 is the static set, 0.. the surface objects. */
static Tri *list(int l, int *n) { *n = l < 0 ? nstatics : objs[l].n; return l < 0 ? statics : objs[l].t; }

/* Whether point p (on the triangle's plane) lies inside it, with a hundredth of a unit to spare. */
static int inside(const Tri *t, const float p[3])
{
    for (int i = 0; i < 3; i++)
    {
        float e[3], q[3], c[3];
        sub(e, t->v[(i + 1) % 3], t->v[i]); sub(q, p, t->v[i]); cross(c, e, q);
        if (dot(c, t->n) < -0.01f * sqrtf(dot(e, e))) return 0;
    }
    return 1;
}

/* Highest floor (or lowest ceiling) at x,z with height in lo..hi; 1 and the height if found. */
static int surf_y(int kind, float x, float z, float lo, float hi, float *out)
{
    int found = 0;
    for (int l = -1; l < nobjs; l++)
    {
        int n; Tri *t = list(l, &n);
        for (int i = 0; i < n; i++, t++)
        {
            if (t->kind != kind) continue;
            float p[3] = { x, t->v[0][1] - (t->n[0] * (x - t->v[0][0]) + t->n[2] * (z - t->v[0][2])) / t->n[1], z };
            if (p[1] < lo || p[1] > hi || !inside(t, p)) continue;
            if (!found || (kind == FLOOR ? p[1] > *out : p[1] < *out)) *out = p[1];
            found = 1;
        }
    }
    return found;
}

/* Pushes the body (feet at pos) out of walls met at heights 30, 90 and 150, and drops the
 * velocity into them. */
static void push_walls(float pos[3], float vel[3])
{
    for (int l = -1; l < nobjs; l++)
    {
        int n; Tri *t = list(l, &n);
        for (int i = 0; i < n; i++, t++)
        {
            float nh = sqrtf(t->n[0] * t->n[0] + t->n[2] * t->n[2]);
            if (t->kind != WALL || nh < 1e-3f) continue;
            for (int k = 0; k < 3; k++)
            {
                float q[3] = { pos[0], pos[1] + 30 + 60 * k, pos[2] }, r[3];
                sub(r, q, t->v[0]);
                float d = dot(r, t->n);
                if (d <= -RADIUS / 2 || d >= RADIUS) continue;
                for (int a = 0; a < 3; a++) q[a] -= d * t->n[a];
                if (!inside(t, q)) continue;
                float hx = t->n[0] / nh, hz = t->n[2] / nh, push = (RADIUS - d) / nh, vn = vel[0] * hx + vel[2] * hz;
                pos[0] += hx * push; pos[2] += hz * push;
                if (vn < 0) { vel[0] -= hx * vn; vel[2] -= hz * vn; }
                break;
            }
        }
    }
}

/* ---- sound and music ---- */
static void (*playSound)(uint32_t bits, float *pos);
static void (*debugPrint)(const char *msg);
static float volume = 1, phase, freq = 440;
static int toneLeft, musicOwner = -1;
static uint16_t music;

static void sound(uint32_t bits, float *pos)
{
    if (playSound) playSound(bits, pos);
    toneLeft = TONE;
    freq = 300 + ((bits >> 16) & 0xFF) * 4.0f;
}

/* ---- characters ---- */
typedef struct
{
    int used, health, anim, frame, timer, ovFrame, invinc, capTimer, prevA, prevB, prevZ;
    float pos[3], vel[3], yaw, fwd, water;
    uint32_t action, flags;
} Mario;
static Mario marios[MAXM];

static Mario *get(int id) { return id >= 0 && id < MAXM && marios[id].used ? &marios[id] : NULL; }
static void act(Mario *m, uint32_t a) { if (m->action != a) { m->action = a; m->timer = 0; } }

static int anim_of(const Mario *m)
{
    switch (m->action)
    {
    case ACT_WALK: return m->fwd > 18 ? A_RUN : A_WALK;
    case ACT_JUMP: return A_JUMP;
    case ACT_FREEFALL: return A_FALL;
    case ACT_PUNCH: return A_PUNCH;
    case ACT_KICK: return A_KICK;
    case ACT_CROUCH: return A_CROUCH;
    case ACT_POUND: return A_POUND;
    case ACT_SWIM: return A_SWIM;
    case ACT_KNOCK: return A_HURT;
    case ACT_DYING: return A_DYING;
    default: return (m->action & F_AIR) ? A_FALL : A_IDLE;
    }
}

/* ---- the figure ---- */
typedef struct { Geometry *g; int n; float at[3], yaw, body, squash; int metal; } Pen;
static const float BLUE[3] = { 0, 0, 1 }, RED[3] = { 1, 0, 0 }, SKIN[3] = { 1, 0.8f, 0.6f }, WHITE[3] = { 1, 1, 1 };

/* Local point -> world: part pitch about its pivot, squash, whole-body pitch about y 60, yaw, position. */
static void place(const Pen *d, const float pivot[3], float pitch, const float loc[3], float out[3])
{
    float p[3] = { loc[0], loc[1], loc[2] };
    rotx(p, pitch);
    p[0] += pivot[0]; p[1] = (p[1] + pivot[1]) * d->squash - 60; p[2] += pivot[2];
    rotx(p, d->body); p[1] += 60;
    roty(p, d->yaw);
    for (int a = 0; a < 3; a++) out[a] = p[a] + d->at[a];
}

/* One triangle with its face normal, a solid colour and three uv pairs. */
static void tri(Pen *d, const float *a, const float *b, const float *c, const float col[3], const float uv[6])
{
    if (d->n >= MAXTRI) return;
    const float *w[3] = { a, b, c };
    float e1[3], e2[3], n[3];
    sub(e1, b, a); sub(e2, c, a); cross(n, e1, e2); norm(n);
    int k = d->n++;
    for (int v = 0; v < 3; v++)
    {
        for (int i = 0; i < 3; i++)
        {
            d->g->position[k * 9 + v * 3 + i] = w[v][i];
            d->g->normal[k * 9 + v * 3 + i] = n[i];
            d->g->color[k * 9 + v * 3 + i] = col[i];
        }
        d->g->uv[k * 6 + v * 2] = uv[v * 2]; d->g->uv[k * 6 + v * 2 + 1] = uv[v * 2 + 1];
    }
}

/* A box (centre c, half sizes h) hanging from pivot, turned by pitch; cap boxes, and every box of
 * a metal Mario, use the first atlas column, others the solid-colour uv (1,1). */
static void box(Pen *d, const float pivot[3], float pitch, const float c[3], const float h[3], const float col[3], int cap)
{
    static const int F[6][4] = { { 0, 2, 6, 4 }, { 1, 5, 7, 3 }, { 0, 4, 5, 1 }, { 2, 3, 7, 6 }, { 0, 1, 3, 2 }, { 4, 6, 7, 5 } };
    static const float SOLID[6] = { 1, 1, 1, 1, 1, 1 }, CAP1[6] = { 0.01f, 0, 0.08f, 0, 0.08f, 1 }, CAP2[6] = { 0.01f, 0, 0.08f, 1, 0.01f, 1 };
    for (int f = 0; f < 6; f++)
    {
        float q[4][3], w[4][3], e1[3], e2[3], n[3], out[3] = { 0, 0, 0 };
        for (int i = 0; i < 4; i++)
            for (int a = 0; a < 3; a++) q[i][a] = c[a] + (((F[f][i] >> a) & 1) ? h[a] : -h[a]);
        for (int i = 0; i < 4; i++) for (int a = 0; a < 3; a++) out[a] += q[i][a] / 4 - c[a] / 4;
        sub(e1, q[1], q[0]); sub(e2, q[2], q[0]); cross(n, e1, e2);
        if (dot(n, out) < 0) for (int a = 0; a < 3; a++) { float t = q[1][a]; q[1][a] = q[3][a]; q[3][a] = t; }
        for (int i = 0; i < 4; i++) place(d, pivot, pitch, q[i], w[i]);
        tri(d, w[0], w[1], w[2], col, cap || d->metal ? CAP1 : SOLID);
        tri(d, w[0], w[2], w[3], col, cap || d->metal ? CAP2 : SOLID);
    }
}

/* Writes the figure at `at`, facing (sin yaw, cos yaw), posed by animation and frame. */
static void draw(Geometry *g, const float at[3], float yaw, int anim, int frame, uint32_t flags)
{
    if (!g || !g->position || !g->normal || !g->color || !g->uv) return;
    float leg[2] = { 0, 0 }, arm[2] = { 0, 0 }, s;
    Pen d = { g, 0, { at[0], at[1], at[2] }, yaw, 0, 1, (flags & 0x4) != 0 };
    switch (anim)
    {
    case A_WALK: case A_RUN:
        s = sinf(frame * (anim == A_RUN ? 0.7f : 0.45f)) * (anim == A_RUN ? 0.9f : 0.6f);
        leg[0] = s; leg[1] = -s; arm[0] = -s; arm[1] = s; break;
    case A_JUMP: arm[0] = arm[1] = -2.6f; leg[0] = -0.4f; leg[1] = 0.3f; break;
    case A_FALL: arm[0] = arm[1] = -1.2f; leg[0] = 0.2f; leg[1] = -0.2f; break;
    case A_PUNCH: arm[0] = 0.3f; arm[1] = -1.57f; break;
    case A_KICK: leg[1] = -1.4f; arm[0] = arm[1] = -0.6f; break;
    case A_CROUCH: d.squash = 0.7f; break;
    case A_POUND: d.squash = 0.7f; leg[0] = leg[1] = -1.0f; break;
    case A_SWIM: d.body = 1.4f; arm[0] = arm[1] = -2.8f; leg[0] = sinf(frame * 0.6f) * 0.4f; leg[1] = -leg[0]; break;
    case A_HURT: d.body = -0.5f; arm[0] = arm[1] = -0.8f; break;
    case A_DYING: d.body = -1.4f; break;
    case A_GRABBED: arm[0] = arm[1] = -2.8f; leg[0] = sinf(frame * 0.5f) * 0.3f; leg[1] = -leg[0]; break;
    case A_THROW: arm[0] = arm[1] = -1.4f; break;
    case A_PICKUP: arm[0] = arm[1] = -1.0f; d.squash = 0.85f; break;
    }
    static const float O[3] = { 0, 0, 0 }, LEGC[3] = { 0, -25, 0 }, LEGH[3] = { 10, 25, 11 }, ARMC[3] = { 0, -20, 0 },
        ARMH[3] = { 7, 22, 7 }, BODYC[3] = { 0, 76, 0 }, BODYH[3] = { 26, 26, 18 }, HEADC[3] = { 0, 125, 2 },
        HEADH[3] = { 20, 22, 20 }, CROWNC[3] = { 0, 150, 0 }, CROWNH[3] = { 22, 7, 22 }, BRIMC[3] = { 0, 145, 26 },
        BRIMH[3] = { 18, 2, 10 };
    for (int i = 0; i < 2; i++)
    {
        float side = i ? -1.0f : 1.0f, hip[3] = { 15 * side, 50, 0 }, shoulder[3] = { 34 * side, 98, 0 };
        box(&d, hip, leg[i], LEGC, LEGH, BLUE, 0);
        box(&d, shoulder, arm[i], ARMC, ARMH, RED, 0);
    }
    box(&d, O, 0, BODYC, BODYH, RED, 0);
    box(&d, O, 0, HEADC, HEADH, SKIN, 0);
    if (flags & CAP_ON_HEAD)
    {
        box(&d, O, 0, CROWNC, CROWNH, WHITE, 1);
        box(&d, O, 0, BRIMC, BRIMH, WHITE, 1);
    }
    if (flags & 0x8) /* wing cap: one wing triangle on each side of the cap, from the right-hand atlas columns */
    {
        static const float WUV[6] = { 0.85f, 0.2f, 0.95f, 0.9f, 0.9f, 0.2f };
        for (int i = 0; i < 2; i++)
        {
            float side = i ? -1.0f : 1.0f, a[3] = { 22 * side, 148, -4 }, b[3] = { 62 * side, 182, -18 }, c[3] = { 22 * side, 156, -16 }, w[3][3];
            place(&d, O, 0, a, w[0]); place(&d, O, 0, b, w[1]); place(&d, O, 0, c, w[2]);
            tri(&d, w[0], w[1], w[2], WHITE, WUV);
        }
    }
    g->numTrianglesUsed = (uint16_t)d.n;
}

/* ---- exported functions ---- */
API void sm64_register_play_sound_function(void (*fn)(uint32_t, float *)) { playSound = fn; }
API void sm64_register_debug_print_function(void (*fn)(const char *)) { debugPrint = fn; }

/* Ignores the rom; fills the 704x64 RGBA atlas: grey, a coloured disc in each 64-pixel column,
 * and in the two right-hand (wing) columns alpha only inside an ellipse. */
API void sm64_global_init(const uint8_t *rom, uint8_t *tex)
{
    static const uint8_t tint[11][3] = { { 255, 255, 255 }, { 220, 40, 40 }, { 40, 60, 220 }, { 240, 200, 150 },
        { 120, 70, 30 }, { 250, 220, 40 }, { 40, 180, 60 }, { 30, 30, 30 }, { 200, 200, 200 }, { 255, 255, 255 }, { 255, 255, 255 } };
    (void)rom;
    for (int y = 0; tex && y < 64; y++)
        for (int x = 0; x < 704; x++)
        {
            uint8_t *p = tex + (y * 704 + x) * 4;
            int k = x / 64, tx = x % 64 - 32, ty = y - 32, disc = tx * tx + ty * ty < 400;
            for (int c = 0; c < 3; c++) p[c] = disc ? tint[k][c] : 128;
            p[3] = x < 576 || tx * tx * 4 + ty * ty * 9 < 3600 ? 255 : 0;
        }
    if (debugPrint) debugPrint("sm64 stand-in initialised (no ROM used, generated texture)");
}

API void sm64_audio_init(const uint8_t *rom) { (void)rom; toneLeft = 0; phase = 0; }
API void sm64_set_sound_volume(float vol) { volume = vol; }

/* Writes 1088 stereo frames (a fading tone while a sound plays, else silence) and returns 544,
 * half the frame count, when fewer than numDesired frames are queued; else 0. */
API uint32_t sm64_audio_tick(uint32_t numQueued, uint32_t numDesired, int16_t *buf)
{
    if (numQueued >= numDesired || !buf) return 0;
    for (int i = 0; i < 1088; i++)
    {
        float s = 0;
        if (toneLeft > 0)
        {
            s = sinf(phase) * 9000 * volume * toneLeft / TONE;
            phase = fmodf(phase + 2 * PI * freq / 32000, 2 * PI);
            toneLeft--;
        }
        buf[i * 2] = buf[i * 2 + 1] = (int16_t)s;
    }
    return 544;
}

API void sm64_play_sound_global(int32_t bits) { sound((uint32_t)bits, NULL); }

API void sm64_static_surfaces_load(const Surface *s, uint32_t count)
{
    free(statics);
    nstatics = load_tris(&statics, s, s ? count : 0, NULL);
}

API uint32_t sm64_surface_object_create(const SurfaceObject *o)
{
    objs = realloc(objs, (nobjs + 1) * sizeof(Obj));
    Obj *ob = &objs[nobjs++];
    ob->id = nextObj++;
    ob->n = load_tris(&ob->t, o->surfaces, o->surfaces ? o->surfaceCount : 0, &o->transform);
    return ob->id;
}

API void sm64_surface_object_delete(uint32_t id)
{
    for (int i = 0; i < nobjs; i++)
        if (objs[i].id == id) { free(objs[i].t); objs[i] = objs[--nobjs]; return; }
}

/* -1 unless a floor lies under the point (up to 100 above it, 4000 below); else a new id, on that floor. */
API int32_t sm64_mario_create(float x, float y, float z)
{
    float fh;
    int id = 0;
    while (id < MAXM && marios[id].used) id++;
    if (id == MAXM || !surf_y(FLOOR, x, z, y - 4000, y + 100, &fh)) return -1;
    Mario *m = &marios[id];
    memset(m, 0, sizeof *m);
    m->used = 1; m->health = 0x880; m->flags = CAP_ON_HEAD | 0x1; m->action = ACT_IDLE; m->anim = A_IDLE;
    m->pos[0] = x; m->pos[1] = fh; m->pos[2] = z; m->water = -100000;
    return id;
}

API void sm64_mario_delete(int32_t id) { if (get(id)) marios[id].used = 0; if (musicOwner == id) musicOwner = -1; }

API void sm64_mario_tick(int32_t id, const Inputs *in, MarioState *out, Geometry *geo)
{
    Mario *m = get(id);
    if (!m || !in) return;
    float *p = m->pos, *v = m->vel, surf = m->water - 80, fh, ch;
    /* heading: forward away from the camera look, stick x to the side */
    float fx = -in->camLookX, fz = -in->camLookZ, fl = sqrtf(fx * fx + fz * fz);
    if (fl > 1e-4f) { fx /= fl; fz /= fl; } else { fx = 0; fz = 1; }
    float dx = fx * in->stickY + fz * in->stickX, dz = fz * in->stickY - fx * in->stickX, mag = sqrtf(dx * dx + dz * dz);
    if (mag > 1) { dx /= mag; dz /= mag; mag = 1; }
    int pa = in->buttonA && !m->prevA, pb = in->buttonB && !m->prevB, pz = in->buttonZ && !m->prevZ;
    m->prevA = in->buttonA; m->prevB = in->buttonB; m->prevZ = in->buttonZ;
    if (m->invinc > 0) m->invinc--;
    if (m->capTimer > 0 && --m->capTimer == 0)
    {
        m->flags &= ~POWER_CAPS;
        if (musicOwner == id) { music = 0; musicOwner = -1; }
    }

    if (m->health < 0x100) /* dying: no input, slides to a stop */
    {
        act(m, ACT_DYING); v[0] *= 0.8f; v[2] *= 0.8f; v[1] = fmaxf(v[1] - 4, -75); m->fwd = 0;
    }
    else if (p[1] < surf || ((m->action & F_SWIM) && p[1] < m->water - 40)) /* swimming, floating up to the surface */
    {
        act(m, ACT_SWIM);
        if (mag > 0.1f) m->yaw = atan2f(dx, dz);
        v[0] += (dx * 16 - v[0]) * 0.2f; v[2] += (dz * 16 - v[2]) * 0.2f;
        v[1] = fminf(6, fmaxf(-6, (surf - p[1]) * 0.2f));
    }
    else if (!(m->action & F_AIR)) /* on the ground */
    {
        float want = mag * 32;
        if (m->action == ACT_PUNCH && m->timer < 6) want = 0;
        else if (pb) { act(m, ACT_PUNCH); want = 0; }
        else if (in->buttonZ) { act(m, ACT_CROUCH); want = 0; }
        else
        {
            if (mag > 0.1f) m->yaw = atan2f(dx, dz);
            act(m, want > 0 || m->fwd > 1 ? ACT_WALK : ACT_IDLE);
        }
        m->fwd = want > m->fwd ? fminf(want, m->fwd + 2) : fmaxf(want, m->fwd - 4);
        v[0] = sinf(m->yaw) * m->fwd; v[1] = 0; v[2] = cosf(m->yaw) * m->fwd;
        if (pa) { v[1] = 42; act(m, ACT_JUMP); sound(SND_JUMP, p); }
    }
    else /* in the air */
    {
        int canAct = m->action != ACT_POUND && m->action != ACT_KNOCK;
        if (pb && canAct && m->action != ACT_KICK) act(m, ACT_KICK);
        else if (pz && canAct) { act(m, ACT_POUND); v[0] = v[2] = 0; v[1] = -50; }
        else if ((m->action == ACT_KICK && m->timer >= 8) || (m->action == ACT_JUMP && v[1] < 0)) act(m, ACT_FREEFALL);
        if (mag > 0.1f && canAct) /* a little air control */
        {
            float s0 = hypotf(v[0], v[2]), s1, lim;
            v[0] += dx * 1.5f; v[2] += dz * 1.5f;
            s1 = hypotf(v[0], v[2]); lim = fmaxf(32, s0);
            if (s1 > lim) { v[0] *= lim / s1; v[2] *= lim / s1; }
        }
        v[1] = fmaxf(v[1] - 4, -75);
    }

    /* move, then walls, floors and ceilings */
    float np[3] = { p[0] + v[0], p[1] + v[1], p[2] + v[2] };
    push_walls(np, v);
    if (!surf_y(FLOOR, np[0], np[2], -1e9f, fmaxf(p[1], np[1]) + 100, &fh)) /* no floor there at all: stay */
    {
        np[0] = p[0]; np[2] = p[2]; v[0] = v[2] = 0;
    }
    if (v[1] > 0 && surf_y(CEIL, np[0], np[2], p[1] + 80, np[1] + 160, &ch)) { np[1] = ch - 160; v[1] = 0; }
    int air = (m->action & F_AIR) != 0, ground = !air && !(m->action & F_SWIM) && m->action != ACT_DYING;
    int hasFloor = surf_y(FLOOR, np[0], np[2], -1e9f, p[1] + (ground ? 60 : 20), &fh);
    if (ground)
    {
        if (hasFloor && fh >= np[1] - 30) np[1] = fh;
        else act(m, ACT_FREEFALL);
    }
    else if (hasFloor && v[1] <= 0 && np[1] <= fh)
    {
        np[1] = fh; v[1] = 0;
        if (air) act(m, ACT_IDLE);
    }
    memcpy(p, np, sizeof np);
    m->fwd = v[0] * sinf(m->yaw) + v[2] * cosf(m->yaw); /* what is left after walls */

    int anim = anim_of(m);
    if (anim != m->anim) { m->anim = anim; m->frame = 0; }
    else m->frame++;
    m->timer++;
    if (out)
    {
        memcpy(out->pos, p, sizeof out->pos); memcpy(out->vel, v, sizeof out->vel);
        out->faceAngle = m->yaw; out->forwardVelocity = m->fwd; out->health = (int16_t)m->health;
        out->action = m->action; out->animID = m->anim; out->animFrame = (int16_t)m->frame;
        out->flags = m->flags; out->particleFlags = 0; out->invincTimer = (int16_t)m->invinc;
    }
    draw(geo, p, m->yaw, m->anim, m->frame, m->flags);
}

API void sm64_set_mario_action(int32_t id, uint32_t a) { Mario *m = get(id); if (m) act(m, a); }
API void sm64_set_mario_position(int32_t id, float x, float y, float z) { Mario *m = get(id); if (m) { m->pos[0] = x; m->pos[1] = y; m->pos[2] = z; } }
API void sm64_set_mario_faceangle(int32_t id, float y) { Mario *m = get(id); if (m) m->yaw = y; }
API void sm64_set_mario_velocity(int32_t id, float x, float y, float z) { Mario *m = get(id); if (m) { m->vel[0] = x; m->vel[1] = y; m->vel[2] = z; } }
API void sm64_set_mario_forward_velocity(int32_t id, float v) { Mario *m = get(id); if (m) m->fwd = v; }
API void sm64_set_mario_health(int32_t id, uint16_t h) { Mario *m = get(id); if (m) m->health = h; }
API void sm64_set_mario_water_level(int32_t id, int32_t level) { Mario *m = get(id); if (m) m->water = (float)level; }
API void sm64_mario_heal(int32_t id, uint8_t n) { Mario *m = get(id); if (m) m->health = m->health + n * 0x40 > 0x880 ? 0x880 : m->health + n * 0x40; }

/* Takes damage wedges unless invincible, then knocks him away from the source and plays the hurt sound. */
API void sm64_mario_take_damage(int32_t id, uint32_t damage, uint32_t subtype, float x, float y, float z)
{
    Mario *m = get(id);
    if (!m || m->invinc > 0 || (m->action & F_INTANGIBLE)) return;
    m->health -= (int)damage * 0x100;
    if (m->health < 0) m->health = 0;
    m->invinc = 30;
    float ax = m->pos[0] - x, az = m->pos[2] - z, l = hypotf(ax, az), sp = subtype == 8 ? 40 : 20;
    if (l < 1e-3f) { ax = -sinf(m->yaw); az = -cosf(m->yaw); } else { ax /= l; az /= l; }
    (void)y;
    m->yaw = atan2f(-ax, -az); /* faces the source, pushed backwards */
    m->vel[0] = ax * sp; m->vel[1] = sp; m->vel[2] = az * sp;
    act(m, ACT_KNOCK);
    sound(SND_HURT, m->pos);
}

/* True (and a bounce) when he falls onto the point from above: airborne, falling, within 80
 * units sideways and with his feet from 40 below to 100 above it. */
API bool sm64_mario_attack(int32_t id, float x, float y, float z, float hitboxHeight)
{
    Mario *m = get(id);
    (void)hitboxHeight;
    if (!m || !(m->action & F_AIR) || m->vel[1] >= 0) return false;
    float dy = m->pos[1] - y;
    if (hypotf(m->pos[0] - x, m->pos[2] - z) >= 80 || dy < -40 || dy > 100) return false;
    m->vel[1] = 30;
    act(m, ACT_JUMP);
    return true;
}

API void sm64_mario_give_cap(int32_t id, uint32_t flag, uint16_t time, uint8_t playMusic)
{
    Mario *m = get(id);
    if (!m) return;
    m->flags = (m->flags & ~(POWER_CAPS | CAP_IN_HAND)) | (flag & POWER_CAPS) | CAP_ON_HEAD;
    m->capTimer = time ? time : 600;
    if (playMusic) { music = (flag & 0x4) ? 0x0F : 0x0E; musicOwner = id; }
}
API void sm64_mario_extend_cap(int32_t id, uint16_t t) { Mario *m = get(id); if (m && m->capTimer > 0) m->capTimer += t; }
API void sm64_mario_restore_cap(int32_t id) { Mario *m = get(id); if (m) m->flags = (m->flags & ~CAP_IN_HAND) | CAP_ON_HEAD; }
API void sm64_stop_background_music(uint16_t seq) { if (seq == music) { music = 0; musicOwner = -1; } }
API uint16_t sm64_get_current_background_music(void) { return music; }

/* Draws a figure from a given pose; needs no living character. */
API void sm64_mario_puppet_render(int32_t id, float x, float y, float z, float yaw, int32_t anim, int16_t frame,
    uint32_t flags, Geometry *geo)
{
    float at[3] = { x, y, z };
    (void)id;
    draw(geo, at, yaw, anim, frame, flags);
}

/* Draws him where he is with the given animation; restart starts its frame count again. */
API void sm64_mario_render_with_anim(int32_t id, int32_t anim, uint8_t restart, Geometry *geo)
{
    Mario *m = get(id);
    if (!m) return;
    m->ovFrame = restart ? 0 : m->ovFrame + 1;
    draw(geo, m->pos, m->yaw, anim, m->ovFrame, m->flags);
}

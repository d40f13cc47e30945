/*
 * Delivers a Mario hit through three separate channels: the AI brain found for the collider, any
 * impact properties above it and any destructible prop above it. Each channel has its own try, so
 * one failing never blocks the others, and the return value reports whether any channel took the
 * hit.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarioBL;

// Damage dealt by a Mario to whatever body a collider belongs to.
internal static class Npc
{
    /// <summary>
    /// One flag for both brain warnings, so only the first of either is logged.
    /// </summary>
    private static bool warned;
    private static readonly Dictionary<int, float> damageDealt = new();

    /// <summary>
    /// Searches the collider's parents first, then anything under its root; returns null when
    /// nothing is found or the lookup throws.
    /// </summary>
    public static Il2CppSLZ.Marrow.AI.AIBrain BrainOf(Collider c)
    {
        try {
            var b = c.GetComponentInParent<Il2CppSLZ.Marrow.AI.AIBrain>();
            if (b != null) return b;
            return c.transform.root.gameObject.GetComponentInChildren<Il2CppSLZ.Marrow.AI.AIBrain>();
        } catch { return null; }
    }

    public static bool Damage(Collider c, float damage, Vector3 from, Vector3 dir)
    {
        bool did = false;

        var brain = BrainOf(c);
        if (brain != null)
        {
            // keep a running damage total per body; enough of it kills.
            int key = brain.GetInstanceID();
            // Totals are kept per brain instance id until the kill. With damage 3, the totals go 3,
            // 6, 9: the third hit passes 8 and kills whatever health remains, and every hit also
            // removes 1.5 hp.
            damageDealt.TryGetValue(key, out float dealt);
            dealt += damage; damageDealt[key] = dealt;

            try {                                 // take their health with it so they actually go down
                var h = brain.behaviour?.health;
                if (h != null) { h.cur_hp -= damage * 0.5f; if (dealt >= 8f || h.cur_hp <= 0f) { damageDealt.Remove(key); h.Kill(); } }
            } catch (Exception e) { if (!warned) { warned = true; MelonLogger.Warning("Mario NPC health: " + e.Message); } }
            try { brain.DealDamage(damage); did = true; }
            catch (Exception e) { if (!warned) { warned = true; MelonLogger.Warning("Mario NPC damage: " + e.Message); } }
            // Once a brain was hit, the other channels get ten times the damage; a destructible
            // then takes four times that again, so 3 becomes 30 and then 120.
            damage *= 10f;
        }

        // Anything with impact properties takes an attack too.
        try {
            var imp = c.GetComponentInParent<ImpactProperties>();
            if (imp != null) {
                var atk = new Attack { damage = damage, normal = -dir, origin = from, direction = dir, collider = c };
                atk.attackType = AttackType.Blunt;
                imp.ReceiveAttack(atk);
                did = true;
            }
        } catch { }

        // Destructible props.
        try {
            var d = c.GetComponentInParent<ObjectDestructible>();
            if (d != null) { d.TakeDamage(-dir, damage * 4f, false, AttackType.Blunt); did = true; }
        } catch { }

        return did;
    }
}

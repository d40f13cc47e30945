/*
 * Holds up to 16 sound ids for sending; Queue silently drops the rest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarioBL
{
    // Pending sound ids (at most 16) waiting to be sent. Replaying is true while sounds of remote Marios are played.
    internal static class SoundSync
    {
        public static bool Replaying;

        static readonly List<uint> pending = new List<uint>();

        public static void Queue(uint bits) { if (pending.Count < 16) pending.Add(bits); }
        /// <summary>
        /// Returns the oldest max ids and discards everything still queued.
        /// </summary>
        public static uint[] Take(int max) { int n = Mathf.Min(max, pending.Count); uint[] r = pending.GetRange(0, n).ToArray(); pending.Clear(); return r; }
    }
}

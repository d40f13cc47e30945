/*
 * Plays the hero's generated sound by writing each new batch of frames into a looping stereo clip
 * just ahead of where the AudioSource is playing. The constructor creates a persistent source that
 * plays a silent one-second clip. Tick, called each frame, measures the gap to the playhead, asks
 * SM64 for frames and copies them in, splitting the write at the clip end. After Destroy, Tick
 * does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarioBL
{
    // Streaming audio for mario through a looping 1 s AudioClip.
    // Every Update we write any newly generated frames at the write head and
    // let the source wrap over them.  The write point is kept ~75 ms ahead of
    // the playback head.  Stereo 32 kHz.
    internal class AudioOut
    {
        private const int RATE = 32000, LEN = 32000;      // 1-second clip
        private GameObject go;
        private AudioSource src;
        private AudioClip clip;
        private int writePos = 0;
        private readonly short[] pcm = new short[4352];
        /// <summary>
        /// Float buffers are keyed by frame count and reused. SetData copies a whole array, so each
        /// write needs an array of exactly count*2 floats.
        /// </summary>
        private readonly Dictionary<int, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>> bufs = new();

        public AudioOut()
        {
            go = new GameObject("SM64 Mario Audio");
            UnityEngine.Object.DontDestroyOnLoad(go);
            src = go.AddComponent<AudioSource>();
            clip = AudioClip.Create("sm64", LEN, 2, RATE, false);
            clip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(LEN * 2), 0);
            src.clip = clip; src.loop = true; src.spatialBlend = 0f;
            src.volume = MarioMod.prefVolume.Value;
            src.Play();
            // Start ~75 ms ahead of the playhead so the first occurrence is audible.
            writePos = 2400;
        }

        public unsafe void Tick()
        {
            if (src == null) return;
            src.volume = MarioMod.prefVolume.Value;

            int play = src.timeSamples;
            // Counts the frames written but not yet played, wrapped into 0..LEN-1. For example,
            // writePos 100 and play 31000 give 1100. A gap above a quarter second (8000 frames)
            // means the write head is treated as lost.
            int ahead = (writePos - play + LEN) % LEN;
            if (ahead > LEN / 4)                           // fell apart: reanchor
            {
                writePos = (play + 2400) % LEN;
                ahead = 2400;
            }

            const int CHUNK = 1100;
            uint got;
            fixed (short* p = pcm)
                got = SM64.sm64_audio_tick((uint)ahead, CHUNK, p);

            // Twice the returned count is used as the frame count that is copied into the clip and
            // added to writePos.
            int n = (int)got * 2;
            if (n <= 0) return;
            int toEnd = Math.Min(n, LEN - writePos);
            Write(0, toEnd, writePos);
            if (n > toEnd) Write(toEnd, n - toEnd, 0);     // wrap to start
            writePos = (writePos + n) % LEN;
        }

        private void Write(int fromFrame, int count, int at)
        {
            if (!bufs.TryGetValue(count, out var buf))
            {
                buf = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(count * 2L);
                bufs[count] = buf;
            }
            for (int j = 0; j < count * 2; j++)
                buf[j] = pcm[fromFrame * 2 + j] / 32768f;
            clip.SetData(buf, at);
        }

        public void Destroy()
        {
            if (go != null) UnityEngine.Object.Destroy(go);
            if (clip != null) UnityEngine.Object.Destroy(clip);
            go = null; src = null; clip = null;
        }
    }
}

/*
 * Reads the keyboard each frame as a stick and three buttons, and maps single presses to spawn,
 * cap, companion, coin and camera actions on MarioMod. Both methods share the broken flag, so one
 * exception in either turns off all keyboard handling for the rest of the session.
 */
using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MarioBL
{
    // Keyboard movement and hotkeys through the new Input System. Any failure disables keyboard input.
    internal static class KeyboardInput
    {
        static bool broken;

        public static void Read(out Vector2 stick, out bool a, out bool b, out bool z)
        {
            // Outputs start neutral so a missing keyboard or a disabled state yields no input.
            stick = Vector2.zero; a = b = z = false;
            if (broken) return;
            try
            {
                var kb = Keyboard.current;
                if (kb == null) return;
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed)    stick.y += 1f;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed)  stick.y -= 1f;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) stick.x += 1f;
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed)  stick.x -= 1f;
                // Diagonals are normalised: W+D gives (1,1), length about 1.41, scaled to about
                // (0.71, 0.71).
                if (stick.sqrMagnitude > 1f) stick.Normalize();
                a = kb.spaceKey.isPressed;        // space = jump
                b = kb.fKey.isPressed;
                z = kb.cKey.isPressed || kb.leftCtrlKey.isPressed;  // C or ctrl = Z
            }
            catch (Exception e)
            {
                // Set permanently; nothing here resets it.
                broken = true;
                MelonLogger.Warning("Keyboard input unavailable: " + e.Message);
            }
        }

        public static void Hotkeys()
        {
            if (broken) return;
            try
            {
                var kb = Keyboard.current;
                if (kb == null) return;
                // wasPressedThisFrame fires once per press, so holding M does not toggle
                // repeatedly.
                if (kb.mKey.wasPressedThisFrame)
                {
                    if (MarioMod.Current != null) MarioMod.Despawn();
                    else MarioMod.I.Spawn();
                }
                if (kb.nKey.wasPressedThisFrame)
                {
                    // Cycles through four cap values, wrapping 3 back to 0.
                    CapType cap = (CapType)(((int)MarioMod.Cap + 1) % 4);
                    MelonLogger.Msg("Mario cap: " + cap);
                    MarioMod.I.SetCap(cap);
                }
                if (kb.jKey.wasPressedThisFrame) MarioMod.I.SpawnBuddy();
                if (kb.lKey.wasPressedThisFrame) MarioMod.I.SpawnCoins();
                if (kb.kKey.wasPressedThisFrame)
                {
                    // Cycles three camera modes, wrapping 2 back to 0.
                    CamMode cam = (CamMode)(((int)MarioMod.Cam + 1) % 3);
                    MelonLogger.Msg("Mario camera: " + cam);
                    MarioMod.I.SetCam(cam);
                }
            }
            catch (Exception e)
            {
                broken = true;
                MelonLogger.Warning("Keyboard input unavailable: " + e.Message);
            }
        }
    }
}

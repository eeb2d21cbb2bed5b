/*
 * Maps a live child of a light back to its counterpart in the registered prefab, shares greyscale
 * copies of textures, and extends the crosshair hover text with the colour-menu prompt.
 * NativeVisuals.Find records the path of transforms from a live component up to the light, then
 * replays it by sibling index on the prefab. NeutralTextures keeps a reference-counted cache, so
 * each Acquire must be matched by a Release on the same original texture. NativeLightPrompt
 * rewrites Hud.UpdateCrosshair so that the string from its single Hoverable.GetHoverText call
 * passes through Append before use.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LightUpYourWorld {
    // Finds the component in the registered prefab that matches a live child of a light.
    internal static class NativeVisuals {
        /// <summary>
        /// Returns null if there is no scene, the view is invalid, the prefab is missing, or the
        /// owner is the prefab object itself. For example, if live sits at owner/A/B, path becomes
        /// [B, A], and the descent from the prefab root follows A's sibling index and then B's.
        /// </summary>
        internal static T Find<T>(WorldLight owner, Component live) where T : Component {
            ZNetView view = owner.GetComponent<ZNetView>();
            if (!ZNetScene.instance || !view || !view.IsValid()) { return null; }
            GameObject native = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()); // Registered prefab.
            if (!native || native == owner.gameObject) { return null; }

            List<Transform> path = new List<Transform>();
            // Stops at the owner and does not include it. If live is the owner itself, path is
            // empty and the component is read from the prefab root.
            for (Transform current = live.transform; current && current != owner.transform; current = current.parent) { path.Add(current); }
            Transform match = native.transform;
            // Walks in reverse so the descent starts at the owner's direct child.
            for (int i = path.Count - 1; i >= 0; i--) {
                int sibling = path[i].GetSiblingIndex(); // Stable unless a mod adds/removes siblings at load.
                // Avoids an out-of-range GetChild and treats a shorter prefab hierarchy as no
                // match.
                if (sibling >= match.childCount) { return null; }
                match = match.GetChild(sibling);
                // A child at the same index with a different name counts as a mismatch, not as the
                // counterpart.
                if (match.name != path[i].name) { return null; }
            }
            return match.GetComponent<T>();
        }
    }

    internal static class NeutralTextures {
        private sealed class Entry { internal Texture2D copy; internal int users; }
        private static readonly Dictionary<Texture, Entry> cache = new Dictionary<Texture, Entry>();

        internal static Texture Acquire(Texture original) {
            // A null texture, or one that is not a Texture2D, is returned as-is and is not
            // counted.
            if (!original || original as Texture2D == null) { return original; }
            if (!cache.TryGetValue(original, out Entry entry)) {
                entry = new Entry();
                // The entry is cached before conversion. If conversion fails, copy stays null,
                // later calls return the original without retrying, and users are still counted.
                cache.Add(original, entry);

                RenderTexture copy = null;
                RenderTexture previous = RenderTexture.active;
                Texture2D neutral = null;
                try {
                    // Each side is capped at 1024, and Blit rescales into the smaller target. A
                    // 2048x512 source becomes 1024x512.
                    int width = Math.Min(original.width, 1024), height = Math.Min(original.height, 1024);
                    copy = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    Graphics.Blit(original, copy);
                    // ReadPixels reads from the active render texture. The previous one is
                    // restored in finally.
                    RenderTexture.active = copy;
                    neutral = new Texture2D(width, height, TextureFormat.RGBA32, true, false);
                    neutral.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                    Color32[] pixels = neutral.GetPixels32();
                    for (int i = 0; i < pixels.Length; i++) {
                        // Each pixel becomes grey at the level of its brightest channel, and alpha
                        // is kept. (200, 80, 40, a) becomes (200, 200, 200, a).
                        byte intensity = Math.Max(pixels[i].r, Math.Max(pixels[i].g, pixels[i].b));
                        pixels[i] = new Color32(intensity, intensity, intensity, pixels[i].a);
                    }
                    neutral.SetPixels32(pixels);
                    // Builds mipmaps and marks the texture non-readable, dropping its CPU-side
                    // pixel copy.
                    neutral.Apply(true, true);
                    neutral.name = "LightUpYourWorld neutral " + original.name;
                    neutral.wrapMode = original.wrapMode;
                    neutral.filterMode = original.filterMode;
                    neutral.anisoLevel = original.anisoLevel;
                    entry.copy = neutral;
                } catch (Exception e) {
                    if (neutral) { UnityEngine.Object.Destroy(neutral); }
                    LightUpYourWorldPlugin.Warn("Could not neutralize light texture " + original.name + ": " + e.Message);
                } finally {
                    RenderTexture.active = previous;
                    if (copy) { RenderTexture.ReleaseTemporary(copy); }
                }
            }
            // Counted even when the copy failed, so the matching Release still balances.
            entry.users++;
            return entry.copy ? entry.copy : original;
        }

        internal static void Release(Texture original) {
            if (!original) { return; }
            // Textures not in the cache are ignored. The copy is destroyed only when the last user
            // releases it.
            if (!cache.TryGetValue(original, out Entry entry) || --entry.users > 0) { return; }
            if (entry.copy) { UnityEngine.Object.Destroy(entry.copy); }
            cache.Remove(original);
        }
    }

    // Adds the colour-menu prompt to a light's hover text.
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    internal static class NativeLightPrompt {
        /// <summary>
        /// These fields cache the last result, so the same string is reused while the light, native
        /// text and prompt are all unchanged.
        /// </summary>
        private static WorldLight lastLight;
        private static string lastNative, lastPrompt, combined;
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var list = new List<CodeInstruction>(instructions);
            // The call is patched only when exactly one matching GetHoverText call exists. With
            // zero or several, the method is left as it was.
            int call = -1, count = 0;
            for (int i = 0; i < list.Count; i++) {
                MethodInfo method = list[i].operand as MethodInfo;
                if (method != null && method.Name == "GetHoverText" && method.DeclaringType == typeof(Hoverable) && method.ReturnType == typeof(string) && method.GetParameters().Length == 0) {
                    call = i;
                    count++;
                }
            }
            if (count != 1) {
                UnityEngine.Debug.LogWarning("[LightUpYourWorld] Unsupported hover method layout: prompt extension skipped. Colour-menu hotkey remains available.");
                return list;
            }
            // After the call, the hover string is on the stack. Loading argument 1 and calling
            // Append(string, Player) consumes both and leaves a string in its place for the rest
            // of the method.
            list.Insert(call + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1)); // Patched method parameter Player.
            list.Insert(call + 2, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(NativeLightPrompt), nameof(Append))));
            return list;
        }

        private static string Append(string original, Player player) {
            LightUpYourWorldPlugin plugin = LightUpYourWorldPlugin.Instance;
            // The native text passes through unchanged when it is empty, the menu is open, the
            // player is not the local one, the player is placing a piece, or the player cannot
            // take input.
            if (string.IsNullOrEmpty(original) || !plugin || plugin.IsOpen || !player || player != Player.m_localPlayer || player.InPlaceMode() || !LightUpYourWorldPlugin.CanTakeInput(player)) { return original; }
            WorldLight light = WorldLight.Find(player.GetHoverObject());
            if (!light) { return original; }
            string prompt = plugin.HoverPrompt;
            if (light == lastLight && original == lastNative && prompt == lastPrompt) { return combined; }
            lastLight = light; lastNative = original; lastPrompt = prompt;
            // The prompt is not added again if the text already contains it. Otherwise trailing
            // whitespace is trimmed: "Torch\n" becomes "Torch\n" + prompt.
            combined = original.Contains(prompt) ? original : original.TrimEnd() + "\n" + prompt;
            return combined;
        }
    }
}

/*
 * Holds the colour state and helpers behind the light colour menu. Colours are packed integers
 * with a marker bit. ColourSession tracks a saved colour and effect against a pending selection,
 * and ColourChannels keeps one such session for the light and one for its source. LightAnimation
 * derives an animated packed colour from a clock, MenuLayout scales the menu, and LightFavourites
 * stores ten hex colour slots in the player's custom data.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace LightUpYourWorld {
    // Packed 24-bit RGB colours with a marker bit; zero means no colour.
    internal static class LightColour {
        internal const string SaveKey = "LightUpYourWorld.Colour";
        private const int PackedBit = 0x1000000;
        /// <summary>
        /// (255, 128, 0) packs to 0x1FF8000. Black packs to 0x1000000, not 0, so it stays distinct
        /// from "no colour".
        /// </summary>
        internal static int Pack(byte r, byte g, byte b) { return PackedBit | (r << 16) | (g << 8) | b; }
        /// <summary>
        /// Valid values are 0 or any value whose top byte is exactly 0x01. For example, 0xFF8000
        /// lacks the marker and normalizes to 0.
        /// </summary>
        internal static bool IsValid(int value) { return value == 0 || (value & unchecked((int)0xff000000)) == PackedBit; }
        internal static int Normalize(int value) { return IsValid(value) ? value : 0; }
        /// <summary>
        /// Each byte cast keeps only the low 8 bits after the shift, which drops the marker.
        /// </summary>
        internal static byte Red(int value) { return (byte)(value >> 16); }
        internal static byte Green(int value) { return (byte)(value >> 8); }
        internal static byte Blue(int value) { return (byte)value; }
    }

    // A saved colour and effect together with a pending selection.
    internal sealed class ColourSession {
        internal int Saved { get; private set; }
        internal int Selected { get; private set; }
        internal int SavedEffect { get; private set; }
        internal int SelectedEffect { get; private set; }
        internal bool Dirty { get { return Selected != Saved || SelectedEffect != SavedEffect; } }

        internal void Open(int saved, int effect = 0) {
            Saved = Selected = LightColour.Normalize(saved);
            SavedEffect = SelectedEffect = LightAnimation.Normalize(effect);
        }

        internal void Preview(int value) { Selected = LightColour.Normalize(value); }
        internal void PreviewEffect(int effect) { SelectedEffect = LightAnimation.Normalize(effect); }
        internal void Applied() { Saved = Selected; SavedEffect = SelectedEffect; }
        /// <summary>
        /// Discards the pending choice by reopening at the latest stored values.
        /// </summary>
        internal void Cancel(int latestSaved, int effect = 0) { Open(latestSaved, effect); }
    }

    // The light and optional source each get an independent pending session.
    internal sealed class ColourChannels {
        internal readonly ColourSession Light = new ColourSession();
        internal readonly ColourSession Source = new ColourSession();
        internal bool SourceSelected { get; private set; }
        internal ColourSession Current { get { return SourceSelected ? Source : Light; } }
        internal bool AnyDirty { get { return Light.Dirty || Source.Dirty; } }

        internal void Open(int light, int lightEffect, int source, int sourceEffect) {
            Light.Open(light, lightEffect);
            Source.Open(source, sourceEffect);
            SourceSelected = false;
        }

        internal void Select(bool source) { SourceSelected = source; }

        internal bool Refresh(int light, int lightEffect, int source, int sourceEffect) {
            // Light is refreshed before the OR, so both sessions are always refreshed.
            bool changed = Refresh(Light, light, lightEffect);
            return Refresh(Source, source, sourceEffect) || changed;
        }

        private static bool Refresh(ColourSession session, int colour, int effect) {
            // A session with unsaved choices is never overwritten, and an unchanged one is left
            // alone.
            if (session.Dirty || (session.Saved == colour && session.SavedEffect == effect)) { return false; }
            session.Open(colour, effect);
            return true;
        }

        internal static bool RequestedSource(bool current, bool left, bool right, bool toggle) {
            // A toggle flips the choice. Otherwise, exactly one of left or right picks the side,
            // with right meaning source. Both or neither keeps the current choice.
            return toggle ? !current : left != right ? right : current;
        }
    }

    // Optional animation of a light's colour over time.
    internal static class LightAnimation {
        /// <summary>
        /// Only modes 0 to 2 exist, and anything else becomes steady.
        /// </summary>
        internal static int Normalize(int mode) { return mode < 0 || mode > 2 ? 0 : mode; }
        internal static string Name(int mode) { return mode == 2 ? "Colour cycle" : mode == 1 ? "Gentle pulse" : "Steady"; }
        internal static int Colour(int packed, int mode, double seconds) {
            if (packed == 0 || Normalize(mode) == 0) { return packed; }
            Color original = WorldLight.Unpack(packed);
            // Quantize the animation to a fixed number of steps per second.
            const double FramesPerSecond = 8.0;
            // The clock is floored to eighths of a second, so 1.30 becomes floor(10.4) / 8 = 1.25.
            seconds = Math.Floor(seconds * FramesPerSecond) / FramesPerSecond;
            if (mode == 1) {
                // Brightness swings between 0.65 and 1.0 over a 4-second period. It is 1.0 at 0 s
                // and 0.65 at 2 s.
                float strength = (float)(0.825 + 0.175 * Math.Cos(seconds * Math.PI * 0.5));
                return WorldLight.Pack(new Color(original.r * strength, original.g * strength, original.b * strength));
            }
            Color.RGBToHSV(original, out float hue, out float saturation, out float value);
            // The hue advances 1/24 per second, a full cycle every 24 seconds. Saturation is
            // raised to at least 0.65 so that pale colours visibly cycle.
            return WorldLight.Pack(Color.HSVToRGB((float)((hue + seconds / 24.0) % 1.0), Mathf.Max(saturation, .65f), value));
        }
        /// <summary>
        /// Uses network game time when ZNet exists, and otherwise unscaled local time.
        /// </summary>
        internal static double Clock { get { return ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.unscaledTime; } }
    }

    // Scales the menu to fit a 1900 x 1100 reference layout.
    internal static class MenuLayout {
        /// <summary>
        /// The smaller ratio wins: 1920x1080 gives min(0.982, 1.011) = 0.982.
        /// </summary>
        internal static float Scale(float width, float height) { return Math.Min(height / 1100f, width / 1900f); }
    }

    // A player's favourite colours, kept as hex strings in the player's custom data.
    internal static class LightFavourites {
        internal const int Slots = 10;
        private const string Prefix = "LightUpYourWorld.Favourite.";
        private static readonly FieldInfo CustomData = AccessTools.Field(typeof(Player), "m_customData");
        /// <summary>
        /// If the field or the player is missing, this returns null, and every method then does
        /// nothing or returns false.
        /// </summary>
        private static Dictionary<string, string> Data(Player player) { return player && CustomData != null ? CustomData.GetValue(player) as Dictionary<string, string> : null; }
        internal static bool TryGet(Player player, int slot, out Color colour) {
            colour = Color.white; if (slot < 0 || slot >= Slots) { return false; }
            Dictionary<string, string> data = Data(player); string text;
            // Only exactly six characters are accepted, stored under Prefix plus the slot number.
            if (data == null || !data.TryGetValue(Prefix + slot.ToString(), out text) || text == null || text.Length != 6) { return false; }
            int packed;
            if (!int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out packed)) { return false; }
            // "FF8000" gives (1, 0.502, 0, 1).
            colour = new Color(((packed >> 16) & 255) / 255f, ((packed >> 8) & 255) / 255f, (packed & 255) / 255f, 1f);
            return true;
        }
        /// <summary>
        /// Converting to Color32 turns each channel into a byte, which is written as uppercase hex
        /// RRGGBB. Alpha is not stored.
        /// </summary>
        internal static void Set(Player player, int slot, Color colour) { if (slot < 0 || slot >= Slots) { return; } Dictionary<string, string> data = Data(player); if (data == null) { return; } Color32 value = colour; data[Prefix + slot.ToString()] = value.r.ToString("X2") + value.g.ToString("X2") + value.b.ToString("X2"); }
        internal static void Remove(Player player, int slot) { Dictionary<string, string> data = Data(player); if (slot >= 0 && slot < Slots && data != null) { data.Remove(Prefix + slot.ToString()); } }
        /// <summary>
        /// Returns the first slot without a readable colour. When every slot is full, it returns 0.
        /// </summary>
        internal static int FirstEmpty(Player player) { Color ignored; for (int i = 0; i < Slots; i++) { if (!TryGet(player, i, out ignored)) { return i; } } return 0; }
    }
}

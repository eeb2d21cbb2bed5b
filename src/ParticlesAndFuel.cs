/*
 * Recolours particle systems by reflection and makes fuelled fires behave as if they had infinite
 * fuel. ParticleColours freezes the colour values from a baseline system when it is constructed.
 * Apply then maps those values to a packed colour, or restores them for 0, caches the mapping per
 * colour, and can rewrite the colours of live particles. PermanentFire decides whether a fire has
 * recorded fuel. The two Fireplace patches set m_infiniteFuel for the duration of UpdateFireplace
 * and IsBurning and restore it in their finalizers. On the fire's owner, the normal fuel value is
 * also mirrored into a separate key.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LightUpYourWorld {
    // Recolours a particle system's colour modules by reflection, keeping the native values as the tint source.
    internal sealed class ParticleColours {
        /// <summary>
        /// module is the live module, property is its colour property, original is the frozen
        /// baseline value, mapped is the value last built by Apply, and primary marks
        /// main.startColor.
        /// </summary>
        private sealed class Setting { internal object module, original, mapped; internal PropertyInfo property; internal bool primary; }
        private sealed class CustomSetting { internal object stream, original, mapped; }
        private readonly List<Setting> settings = new List<Setting>();
        private readonly List<CustomSetting> customSettings = new List<CustomSetting>();
        internal string CustomDescription { get; private set; } = "not requested";
        /// <summary>
        /// -1 is never a valid packed value, because its top byte is not the marker byte. The first
        /// Apply therefore always builds the mapped values.
        /// </summary>
        private int mappedColour = -1;

        /// <summary>
        /// Samples each captured custom stream's current colour at (0.5, 0.5) and joins the results
        /// as "stream=value;...". It reports "unavailable" when the value has no Evaluate(float,
        /// float).
        /// </summary>
        internal string CustomReadback() {
            var values = new List<string>();
            foreach (CustomSetting setting in customSettings) {
                object current = getCustomColor.Invoke(customModule, new object[] { setting.stream });
                MethodInfo evaluate = current.GetType().GetMethod("Evaluate", new[] { typeof(float), typeof(float) });
                values.Add(setting.stream + "=" + (evaluate == null ? "unavailable" : evaluate.Invoke(current, new object[] { .5f, .5f }).ToString()));
            }
            return string.Join(";", values);
        }

        private void CaptureCustomColours() {
            var notes = new List<string>();
            try {
                // Any exception ends the capture and is recorded in CustomDescription. In that
                // case customSettings may hold only the streams captured so far.
                customModule = system.GetType().GetProperty("customData")?.GetValue(system, null);
                if (customModule == null) { CustomDescription = "customData unavailable"; return; }
                Type type = customModule.GetType();
                // Modes and colours are read from the baseline. If the baseline has no customData,
                // the live module is used.
                object baseline = baselineSystem.GetType().GetProperty("customData")?.GetValue(baselineSystem, null) ?? customModule;
                MethodInfo getMode = type.GetMethod("GetMode");
                getCustomColor = type.GetMethod("GetColor");
                setCustomColor = type.GetMethod("SetColor");
                if (getMode == null || getCustomColor == null || setCustomColor == null) { CustomDescription = "customData methods unavailable"; return; }
                notes.Add("enabled=" + type.GetProperty("enabled")?.GetValue(customModule, null));
                // The stream enum type is taken from GetMode's parameter, so the enum is only
                // referenced by name.
                Type stream = getMode.GetParameters()[0].ParameterType;
                foreach (string name in new[] { "Custom1", "Custom2" }) {
                    object value = Enum.Parse(stream, name);
                    string mode = getMode.Invoke(baseline, new[] { value }).ToString();
                    notes.Add(name + "=" + mode);
                    // Only streams whose baseline mode is "Color" are recorded. With none, Apply
                    // tints through the start colour instead.
                    if (mode == "Color") { customSettings.Add(new CustomSetting { stream = value, original = Snapshot(getCustomColor.Invoke(baseline, new[] { value })) }); }
                }
                CustomDescription = string.Join(";", notes);
            } catch (Exception e) { CustomDescription = "capture failed: " + e.GetBaseException().Message; }
        }

        internal bool Available => settings.Count > 0;
        internal bool TryOriginalColour(out Color colour) {
            // Prefers the first custom colour stream, then the primary start colour, sampled at
            // (0.5, 0.5). If neither can be evaluated, the result is white and false.
            object source = customSettings.Count > 0 ? customSettings[0].original : settings.Find(s => s.primary)?.original;
            MethodInfo evaluate = source?.GetType().GetMethod("Evaluate", new[] { typeof(float), typeof(float) });
            colour = evaluate == null ? Color.white : (Color)evaluate.Invoke(source, new object[] { .5f, .5f });
            return evaluate != null;
        }
        private bool tinted;
        private object customModule, baselineSystem;
        private MethodInfo setCustomColor, getCustomColor;
        private readonly object system;
        private readonly MethodInfo getParticles, setParticles;
        private readonly Type particleType;
        private readonly PropertyInfo particleColor;

        internal ParticleColours(object particleSystem, bool gradientMapped = false, object nativeSystem = null) {
            // A null system leaves all lists empty and system null, so Apply returns immediately.
            if (particleSystem == null) { return; }
            system = particleSystem;
            baselineSystem = nativeSystem ?? particleSystem; // Frozen native samples remain the tint source.
            // With custom streams captured, Apply puts the chosen colour on those streams and maps
            // every module colour against white.
            if (gradientMapped) { CaptureCustomColours(); }
            Capture("main", "startColor", true);
            Capture("colorOverLifetime", "color", false);
            Capture("colorBySpeed", "color", false);
            Capture("trails", "colorOverLifetime", false);
            Capture("trails", "colorOverTrail", false);
            Type type = system.GetType();
            particleType = type.GetNestedType("Particle", BindingFlags.Public);
            // Without the nested Particle type, getParticles stays null and Apply skips
            // recolouring live particles.
            if (particleType == null) { return; }
            Type array = particleType.MakeArrayType();
            getParticles = type.GetMethod("GetParticles", new[] { array });
            setParticles = type.GetMethod("SetParticles", new[] { array, typeof(int) });
            particleColor = particleType.GetProperty("startColor");
        }

        /// <summary>
        /// Skips modules that are missing and properties that are read-only. The original is read
        /// from the baseline module, so a system that is already tinted still restores to its
        /// native colours.
        /// </summary>
        private void Capture(string moduleName, string propertyName, bool primary) {
            PropertyInfo moduleProperty = system.GetType().GetProperty(moduleName);
            if (moduleProperty == null) { return; }
            object module = moduleProperty.GetValue(system, null);
            PropertyInfo property = module.GetType().GetProperty(propertyName);
            if (property == null || !property.CanWrite) { return; }
            object baselineModule = moduleProperty.GetValue(baselineSystem, null);
            settings.Add(new Setting { module = module, property = property, original = Snapshot(property.GetValue(baselineModule, null)), primary = primary });
        }

        internal static object Snapshot(object original) {
            // Copy the value and its gradients so later mapping cannot alter the captured original.
            object copy = RuntimeHelpers.GetObjectValue(original);
            foreach (string name in new[] { "gradient", "gradientMin", "gradientMax" }) {
                PropertyInfo gradient = copy.GetType().GetProperty(name);
                if (gradient == null || !gradient.CanWrite || !(gradient.GetValue(original, null) is Gradient value) || value == null) { continue; }
                Gradient clone = new Gradient();
                clone.SetKeys((GradientColorKey[])value.colorKeys.Clone(), (GradientAlphaKey[])value.alphaKeys.Clone());
                clone.mode = value.mode;
                gradient.SetValue(copy, clone, null);
            }
            return copy;
        }

        internal static Color Recolour(Color original, Color chosen) {
            // Scale the selected hue by the original brightness so flame variation remains visible.
            float brightness = Mathf.Max(original.r, Mathf.Max(original.g, original.b));
            return new Color(chosen.r * brightness, chosen.g * brightness, chosen.b * brightness, original.a);
        }

        private static Gradient RecolourGradient(Gradient original, Color chosen) {
            if (original == null) { return null; }
            Gradient copy = new Gradient();
            // Works on cloned keys and leaves alpha keys unchanged, so the source gradient is not
            // modified.
            GradientColorKey[] keys = (GradientColorKey[])original.colorKeys.Clone();
            for (int i = 0; i < keys.Length; i++) { keys[i].color = Recolour(keys[i].color, chosen); }
            copy.SetKeys(keys, (GradientAlphaKey[])original.alphaKeys.Clone());
            copy.mode = original.mode;
            return copy;
        }

        internal static object Map(object original, Color chosen) {
            // Each colour or gradient property that exists and is writable is replaced on a boxed
            // copy, leaving original untouched.
            object copy = RuntimeHelpers.GetObjectValue(original);
            Type type = copy.GetType();
            foreach (string name in new[] { "color", "colorMin", "colorMax" }) {
                PropertyInfo colour = type.GetProperty(name);
                if (colour == null || !colour.CanWrite) { continue; }
                colour.SetValue(copy, Recolour((Color)colour.GetValue(original, null), chosen), null);
            }
            foreach (string name in new[] { "gradient", "gradientMin", "gradientMax" }) {
                PropertyInfo gradient = type.GetProperty(name);
                if (gradient == null || !gradient.CanWrite) { continue; }
                gradient.SetValue(copy, RecolourGradient((Gradient)gradient.GetValue(original, null), chosen), null);
            }
            return copy;
        }

        internal void Apply(int packed, bool recolourLive = true) {
            if (system == null) { return; }
            // A 0 on a system that was never tinted is skipped. Once tinted, a 0 restores
            // snapshots of the originals.
            if (packed == 0 && !tinted) { return; } // Nothing to restore on an untinted system.
            // The mapped values are rebuilt only when the colour changes, but they are written
            // back to the modules on every call.
            if (mappedColour != packed) {
                foreach (CustomSetting setting in customSettings) { setting.mapped = packed == 0 ? Snapshot(setting.original) : Map(setting.original, WorldLight.Unpack(packed)); }
                foreach (Setting setting in settings) {
                    // Only the primary start colour receives the chosen hue, and only when there
                    // are no custom streams. Every other value is mapped against white, which
                    // reduces it to grey at its brightest channel.
                    setting.mapped = packed == 0 ? Snapshot(setting.original) : Map(setting.original, setting.primary && customSettings.Count == 0 ? WorldLight.Unpack(packed) : Color.white);
                }
                mappedColour = packed;
            }
            foreach (CustomSetting setting in customSettings) { setCustomColor.Invoke(customModule, new[] { setting.stream, setting.mapped }); }
            foreach (Setting setting in settings) { setting.property.SetValue(setting.module, setting.mapped, null); }
            tinted = packed != 0;
            if (packed == 0) {
                // Restoring clears existing particles with Clear(false) when that method exists.
                // Otherwise the live particles are reset to their sampled originals below.
                MethodInfo clear = system.GetType().GetMethod("Clear", new[] { typeof(bool) });
                if (clear != null) { clear.Invoke(system, new object[] { false }); return; }
            }
            if (!recolourLive || getParticles == null || setParticles == null || particleColor == null) { return; }
            PropertyInfo countProperty = system.GetType().GetProperty("particleCount");
            // An unreadable count is treated as zero, which ends the method.
            int count = countProperty != null ? (int)countProperty.GetValue(system, null) : 0;
            if (count <= 0) { return; }
            Array particles = Array.CreateInstance(particleType, count);
            // GetParticles returns how many particles it actually copied, and that count is used
            // from here on.
            count = (int)getParticles.Invoke(system, new object[] { particles });
            Color chosen = packed == 0 || customSettings.Count > 0 ? Color.white : WorldLight.Unpack(packed);
            Setting lifetime = settings.Find(s => s.primary);
            MethodInfo evaluate = lifetime != null ? lifetime.original.GetType().GetMethod("Evaluate", new[] { typeof(float), typeof(float) }) : null;
            PropertyInfo seed = particleType.GetProperty("randomSeed");
            for (int i = 0; i < count; i++) {
                object particle = particles.GetValue(i);
                Color32 current = (Color32)particleColor.GetValue(particle, null);
                // Derives a per-particle sample position from the seed. A seed of 98304 gives
                // 98304 % 65536 = 32768, and 32768 / 65535 ≈ 0.5. Without a seed, 0.5 is used.
                float t = seed == null ? .5f : ((uint)seed.GetValue(particle, null) % 65536u) / 65535f;
                // Samples the frozen primary value instead of the particle's current colour, so
                // repeated tints do not compound.
                Color original = evaluate == null ? (Color)current : (Color)evaluate.Invoke(lifetime.original, new object[] { t, t });
                particleColor.SetValue(particle, (Color32)(packed == 0 ? original : Recolour(original, chosen)), null);
                // GetValue returned a boxed copy of the struct, so the changed particle must be
                // stored back into the array.
                particles.SetValue(particle, i);
            }
            setParticles.Invoke(system, new object[] { particles, count });
        }
    }

    /// <summary>
    /// A fire counts as fuelled only if it is a built piece with a fuel item and a valid view, and
    /// has a positive value in either the normal fuel field or FuelKey.
    /// </summary>
    internal static class PermanentFire {
        internal const string FuelKey = "LightUpYourWorld.PermanentFuel";
        internal static bool Fueled(Fireplace fire) {
            if (!fire || !fire.GetComponent<Piece>() || !fire.m_fuelItem) { return false; }
            ZNetView view = fire.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) { return false; }
            ZDO zdo = view.GetZDO();
            return zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f || zdo.GetFloat(FuelKey, 0f) > 0f;
        }
    }

    [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
    internal static class PreserveFireFuel {
        private static void Prefix(Fireplace __instance, out bool __state) {
            // The original flag is saved in __state, and the finalizer restores it even if
            // UpdateFireplace throws.
            __state = __instance.m_infiniteFuel;
            if (!PermanentFire.Fueled(__instance)) { return; }
            __instance.m_infiniteFuel = true;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the owner of the network object writes the ZDO.
            if (!view.IsOwner()) { return; }
            ZDO zdo = view.GetZDO();
            float permanent = zdo.GetFloat(PermanentFire.FuelKey, 0f), fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // With fuel 3 and no permanent value, 3 is recorded as permanent. If fuel later reads
            // 0 while the permanent value is 3, fuel is set back to 3.
            if (permanent <= 0f && fuel > 0f) { zdo.Set(PermanentFire.FuelKey, fuel); }
            else if (permanent > 0f && fuel <= 0f) { zdo.Set(ZDOVars.s_fuel, permanent); }
        }
        private static void Finalizer(Fireplace __instance, bool __state) { __instance.m_infiniteFuel = __state; }
    }

    // A fire with recorded fuel counts as burning.
    [HarmonyPatch(typeof(Fireplace), "IsBurning")]
    internal static class KeepFueledFireBurning {
        /// <summary>
        /// Same save, set and restore as the UpdateFireplace patch, but without touching the ZDO.
        /// </summary>
        private static void Prefix(Fireplace __instance, out bool __state) { __state = __instance.m_infiniteFuel; if (PermanentFire.Fueled(__instance)) { __instance.m_infiniteFuel = true; } }
        private static void Finalizer(Fireplace __instance, bool __state) { __instance.m_infiniteFuel = __state; }
    }
}

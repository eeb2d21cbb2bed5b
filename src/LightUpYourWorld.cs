/*
 * Recolours the lights and visible flame effects of built pieces, keeping each piece's colour and
 * effect choices on its networked ZDO and showing unsaved previews live. Harmony patches attach a
 * WorldLight when a piece wakes, send a local player's interaction to the plugin's Open while
 * JoyLBumper is held, block player input and the hotbar while the plugin reports BlocksGameplay,
 * and call Close when the local player is damaged. Each WorldLight records the original colours of
 * its Light components, re-reads saved values from the ZDO every quarter second, and writes the
 * resulting colour to the lights. It hands the flame colour to FlameVisuals, which recolours
 * renderers through property blocks and uses VisualRules to classify materials and shaders by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LightUpYourWorld
{
    [HarmonyLib.HarmonyPatch(typeof(Piece), "Awake")]
    internal static class AttachLightPatch
    {
        /// <summary>
        /// A postfix runs after Piece.Awake, so every piece that wakes is offered a WorldLight;
        /// Attach does all of the filtering.
        /// </summary>
        private static void Postfix(Piece __instance)
        {
            WorldLight.Attach(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "Interact")]
    internal static class LightInteractionPatch
    {
        /// <summary>
        /// Harmony passes Interact's arguments by position: __0 is the object being interacted with
        /// and __1 the second argument. Returning false skips the game's Interact and returning
        /// true lets it run. Other players pass through untouched, and every interaction is
        /// swallowed while gameplay is blocked. Without the bumper held, the normal interaction
        /// runs. A light found by Find is always intercepted, but Open runs only when __1 is false,
        /// so a true __1 is swallowed without opening anything.
        /// </summary>
        private static bool Prefix(Player __instance, GameObject __0, bool __1)
        {
            LightUpYourWorldPlugin mod = LightUpYourWorldPlugin.Instance;
            if (!mod || __instance != Player.m_localPlayer) return true;
            if (mod.BlocksGameplay) return false;
            if (!ZInput.GetButton("JoyLBumper")) return true;
            WorldLight target = WorldLight.Find(__0);
            if (!target) return true;
            if (!__1) mod.Open(target);
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class PlayerInputPatch
    {
        /// <summary>
        /// Forces Player.TakeInput to report false while gameplay is blocked, so the player's own
        /// input handling sees no input.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (LightUpYourWorldPlugin.Instance && LightUpYourWorldPlugin.Instance.BlocksGameplay) __result = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class ControllerInputPatch
    {
        /// <summary>
        /// Does the same for PlayerController.TakeInput; the controller and player checks are
        /// separate game methods, so both are patched.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (LightUpYourWorldPlugin.Instance && LightUpYourWorldPlugin.Instance.BlocksGameplay) __result = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(HotkeyBar), "Update")]
    internal static class HotbarPatch
    {
        /// <summary>
        /// Skips HotkeyBar.Update entirely while gameplay is blocked. The game runs it normally
        /// when there is no plugin instance.
        /// </summary>
        private static bool Prefix()
        {
            return !LightUpYourWorldPlugin.Instance || !LightUpYourWorldPlugin.Instance.BlocksGameplay;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class CursorPatch
    {
        /// <summary>
        /// Runs after the camera has set mouse capture for this update, so KeepCursor's changes win
        /// over it.
        /// </summary>
        private static void Postfix()
        {
            if (LightUpYourWorldPlugin.Instance) LightUpYourWorldPlugin.Instance.KeepCursor();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
    internal static class DamagePatch
    {
        /// <summary>
        /// Runs before the damage is applied, for any Character. Only the local player triggers
        /// Close, so being hit closes whatever Open showed.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (__instance == Player.m_localPlayer && LightUpYourWorldPlugin.Instance)
                LightUpYourWorldPlugin.Instance.Close();
        }
    }

    /// <summary>
    /// One per supported piece that has at least one Light. It owns the original light colours and
    /// the preview state, and it decides every tick whether the preview, the saved colour or the
    /// originals are shown.
    /// </summary>
    public sealed class WorldLight : MonoBehaviour
    {
        /// <summary>
        /// Holds the enabled instances. They are added in OnEnable and removed in both OnDisable
        /// and OnDestroy, so disabled or destroyed components never stay listed.
        /// </summary>
        internal static readonly HashSet<WorldLight> Sources = new HashSet<WorldLight>();
        /// <summary>
        /// Weakly keyed on Piece, so an entry goes away with its piece. It caches the boat check
        /// and the probe throttle that Find uses.
        /// </summary>
        private static readonly ConditionalWeakTable<Piece, PieceKind> Kinds = new ConditionalWeakTable<Piece, PieceKind>();
        private sealed class PieceKind
        {
            internal bool IsBoat;
            internal bool Probed;
            internal float NextProbe;
        }
        /// <summary>
        /// Scratch list so destroyed lights can be removed from originals without changing the
        /// dictionary while it is enumerated.
        /// </summary>
        private readonly List<Light> deadLights = new List<Light>();
        /// <summary>
        /// Colour to restore for each light, captured once when the light is first discovered. The
        /// value comes from the light that NativeVisuals.Find returns when it returns one,
        /// otherwise from the light itself.
        /// </summary>
        private readonly Dictionary<Light, Color> originals = new Dictionary<Light, Color>();
        private readonly FlameVisuals flames = new FlameVisuals();
        /// <summary>
        /// Packed colour last written to the lights. The value -1 means nothing has been written,
        /// so a first packed value of 0 still takes the restore path.
        /// </summary>
        private int applied = -1;
        private int savedFlame;
        private int previewFlame;
        private int savedEffect;
        private int savedFlameEffect;
        private int previewEffect;
        private int previewFlameEffect;
        private bool flamePreview;
        private ZNetView view;
        private Piece piece;
        private int saved;
        /// <summary>
        /// Starts at -1 so the first hierarchy comparison in TickCore never matches.
        /// </summary>
        private int hierarchyCount = -1;
        private bool initialized;
        private bool preview;
        private int previewColour;
        private float nextRead;
        private float nextDiscovery;
        private float nextFullDiscovery;
        /// <summary>
        /// Flame renderers are scanned lazily. This flag only marks that a scan is due; TickCore
        /// decides whether to run it.
        /// </summary>
        private bool flameDiscoveryNeeded = true;
        /// <summary>
        /// Starts true so the first TickCore discovers the lights immediately instead of waiting
        /// for the 2 s timer.
        /// </summary>
        private bool refreshRequested = true;
        /// <summary>
        /// Once flames have been scanned, later light rediscoveries also rescan flames even when no
        /// flame colour is set.
        /// </summary>
        private bool flamesRequested;
        private float nextFaultRetry;
        private bool faultReported;

        /// <summary>
        /// Effect values are read straight from the ZDO and normalised each time; they are 0
        /// whenever the component is not Ready.
        /// </summary>
        internal int SavedEffect => Ready ? LightAnimation.Normalize(view.GetZDO().GetInt("LightUpYourWorld.Effect")) : 0;
        internal int SavedFlameEffect => Ready ? LightAnimation.Normalize(view.GetZDO().GetInt("LightUpYourWorld.FlameEffect")) : 0;
        internal bool HasFlame => flames.Available;
        internal string VisualStatus => flames.Available ? "Fire, wisp and lamp emission" : "No editable visible effect found";
        internal Color OriginalFlameColour => flames.OriginalColour(OriginalColour);

        internal int SavedFlame =>
            Ready ? LightColour.Normalize(view.GetZDO().GetInt("LightUpYourWorld.Flame")) : 0;

        /// <summary>
        /// Ready also needs at least one recorded light. originals only fills in DiscoverLights, so
        /// a freshly added component stays not Ready until its first discovery.
        /// </summary>
        internal bool Ready => initialized && view && view.IsValid() && originals.Count > 0;
        internal int Saved => Ready ? LightColour.Normalize(view.GetZDO().GetInt(LightColour.SaveKey)) : 0;
        internal string DisplayName => piece ? LightUpYourWorldPlugin.Localize(piece.m_name) : "Light";
        /// <summary>
        /// Returns the original colour of the first live light in dictionary enumeration, or white
        /// when every recorded light is gone.
        /// </summary>
        internal Color OriginalColour
        {
            get
            {
                foreach (KeyValuePair<Light, Color> pair in originals)
                    if (pair.Key) return pair.Value;
                return Color.white;
            }
        }

        /// <summary>
        /// The Ship search covers inactive children and runs only once per piece, because GetValue
        /// reuses the cached PieceKind. Any piece containing a Ship is rejected.
        /// </summary>
        private static bool IsSupportedPiece(Piece owner)
        {
            if (!owner) return false;
            PieceKind kind = Kinds.GetValue(owner, piece => new PieceKind
            {
                IsBoat = piece.GetComponentInChildren<Ship>(true)
            });
            return !kind.IsBoat;
        }

        /// <summary>
        /// Resolves a hit object to its piece's WorldLight and adds one on demand. For pieces
        /// without a component, the Light search runs at most once every 2 s per piece.
        /// IsSupportedPiece has already created the PieceKind, so the factory here never overwrites
        /// IsBoat. A just-added component has not run Start or discovery yet, so it fails Ready and
        /// this call returns null; a later call returns it once it is ready.
        /// </summary>
        internal static WorldLight Find(GameObject obj)
        {
            if (!obj) return null;
            Piece owner = obj.GetComponentInParent<Piece>();
            if (!IsSupportedPiece(owner)) return null;
            ZNetView view = owner.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return null;
            WorldLight result = owner.GetComponent<WorldLight>();
            if (!result)
            {
                PieceKind kind = Kinds.GetValue(owner, _ => new PieceKind());
                if (kind.Probed && Time.unscaledTime < kind.NextProbe) return null;
                kind.Probed = true;
                kind.NextProbe = Time.unscaledTime + 2f;
                if (owner.GetComponentInChildren<Light>(true) != null)
                    result = owner.gameObject.AddComponent<WorldLight>();
            }
            if (!result || !result.Ready) return null;
            return result;
        }

        /// <summary>
        /// Adds the component only to supported, networked pieces that have a Light somewhere below
        /// them, including inactive ones, and only when none is present yet.
        /// </summary>
        internal static void Attach(Piece owner)
        {
            if (!IsSupportedPiece(owner)) return;
            ZNetView view = owner.GetComponent<ZNetView>();
            if (view && view.IsValid() && !owner.GetComponent<WorldLight>() && owner.GetComponentInChildren<Light>(true))
                owner.gameObject.AddComponent<WorldLight>();
        }

        private void OnEnable()
        {
            Sources.Add(this);
        }

        private void OnDisable()
        {
            Sources.Remove(this);
            // Ending the preview here makes the lights fall back to the saved or original colours
            // as the component is disabled.
            EndPreview();
        }

        private void OnDestroy()
        {
            Sources.Remove(this);
            // Disposing the flames restores and releases their renderer overrides. Light colours
            // are not reset here.
            flames.Dispose();
        }

        private void Start()
        {
            piece = GetComponent<Piece>();
            view = GetComponent<ZNetView>();
            // Disabling the component also runs OnDisable, which takes it out of Sources.
            if (!IsSupportedPiece(piece) || !view || !view.IsValid()) { enabled = false; return; }
            initialized = true;
        }

        /// <summary>
        /// Forces a full rediscovery of lights and flames at once. It then pushes both timers
        /// forward, so TickCore does not repeat the work for 2 s and 5 s.
        /// </summary>
        internal void RefreshLights()
        {
            if (!initialized) return;
            DiscoverLights();
            flames.Discover(this);
            flamesRequested = true;
            flameDiscoveryNeeded = false;
            hierarchyCount = transform.hierarchyCount;
            refreshRequested = false;
            nextDiscovery = Time.unscaledTime + 2f;
            nextFullDiscovery = Time.unscaledTime + 5f;
        }

        /// <summary>
        /// First prunes destroyed lights, then records only lights not seen before, so an existing
        /// light keeps its first captured original. Lights under a nested Piece are skipped.
        /// Resetting applied forces the next tick to rewrite every light, including new ones.
        /// </summary>
        private void DiscoverLights()
        {
            deadLights.Clear();
            foreach (KeyValuePair<Light, Color> pair in originals)
                if (!pair.Key) deadLights.Add(pair.Key);
            foreach (Light light in deadLights) originals.Remove(light);
            foreach (Light light in GetComponentsInChildren<Light>(true))
            {
                if (!light || light.GetComponentInParent<Piece>() != piece) continue;
                if (originals.ContainsKey(light)) continue;
                Light native = NativeVisuals.Find<Light>(this, light);
                originals.Add(light, native ? native.color : light.color);
                applied = -1;
            }
        }

        /// <summary>
        /// Unity calls this when direct children are added or removed; the actual rediscovery waits
        /// for the next TickCore.
        /// </summary>
        private void OnTransformChildrenChanged()
        {
            refreshRequested = true;
        }

        internal void Tick()
        {
            // After an exception, ticking is paused for 5 s and then retried. The warning is
            // logged only once per component.
            if (Time.unscaledTime < nextFaultRetry) return;
            try { TickCore(); }
            catch (Exception exception)
            {
                nextFaultRetry = Time.unscaledTime + 5f;
                if (!faultReported) LightUpYourWorldPlugin.Warn("Light update on " + DisplayName + ": " + exception.GetBaseException().Message);
                faultReported = true;
            }
        }

        /// <summary>
        /// Runs in this order: discovery, then saved-value refresh, then light colour, then flame
        /// scan and colour. Everything is driven by unscaled time.
        /// </summary>
        private void TickCore()
        {
            if (!initialized || !view || !view.IsValid()) return;
            // The 2 s check is cheap because it compares only the hierarchy count. A full
            // rediscovery also runs every 5 s, but only while something is saved or previewed,
            // because material or light changes may not alter the count.
            if (refreshRequested || Time.unscaledTime >= nextDiscovery)
            {
                int count = transform.hierarchyCount;
                if (refreshRequested || count != hierarchyCount ||
                    ((saved != 0 || savedFlame != 0 || preview || flamePreview) &&
                     Time.unscaledTime >= nextFullDiscovery))
                {
                    DiscoverLights();
                    hierarchyCount = count;
                    flameDiscoveryNeeded = true;
                    nextFullDiscovery = Time.unscaledTime + 5f;
                }
                refreshRequested = false;
                nextDiscovery = Time.unscaledTime + 2f;
            }
            // Re-reading the ZDO every 0.25 s makes colours committed by other players appear
            // within a quarter second.
            if (Time.unscaledTime >= nextRead)
            {
                savedFlame = SavedFlame;
                saved = Saved;
                savedEffect = SavedEffect;
                savedFlameEffect = SavedFlameEffect;
                nextRead = Time.unscaledTime + 0.25f;
            }
            int chosen = preview ? previewColour : saved;
            int chosenEffect = preview ? previewEffect : savedEffect;
            // LightAnimation.Colour combines the colour, the effect and the shared clock into one
            // packed colour; 0 means show the originals.
            int packed = LightAnimation.Colour(chosen, chosenEffect, LightAnimation.Clock);
            if (packed == 0)
            {
                // Originals are written back only on the transition to 0, not on every tick.
                if (applied != 0)
                    foreach (KeyValuePair<Light, Color> pair in originals)
                        if (pair.Key) pair.Key.color = pair.Value;
            }
            else
            {
                Color chosenColour = Unpack(packed);
                foreach (KeyValuePair<Light, Color> pair in originals)
                    if (pair.Key && pair.Key.gameObject.activeInHierarchy && pair.Key.color != chosenColour)
                        pair.Key.color = chosenColour;
            }
            applied = packed;
            // Renderers are scanned only after flames were requested earlier or a flame colour or
            // preview is in use, so pieces never given a flame colour skip the scan.
            if (flameDiscoveryNeeded && (flamesRequested || flamePreview || savedFlame != 0))
            {
                flames.Discover(this);
                flamesRequested = true;
                flameDiscoveryNeeded = false;
            }
            // Apply is called on every tick and does its own throttling and change detection.
            int flameColour = LightAnimation.Colour(flamePreview ? previewFlame : savedFlame,
                flamePreview ? previewFlameEffect : savedFlameEffect, LightAnimation.Clock);
            flames.Apply(flameColour);
        }

        internal static int Pack(Color colour)
        {
            // Converting to Color32 rounds each channel to a byte before packing, so
            // Unpack(Pack(c)) returns the nearest byte colour.
            Color32 rendered = colour;
            return LightColour.Pack(rendered.r, rendered.g, rendered.b);
        }

        internal static Color Unpack(int colour)
        {
            return new Color32(LightColour.Red(colour), LightColour.Green(colour), LightColour.Blue(colour), 255);
        }

        /// <summary>
        /// A preview only changes local state and never touches the ZDO. The immediate Tick shows
        /// it at once.
        /// </summary>
        internal void Preview(int colour, int effect = 0)
        {
            previewEffect = LightAnimation.Normalize(effect);
            preview = true;
            previewColour = LightColour.Normalize(colour);
            Tick();
        }

        internal void PreviewFlame(int colour, int effect = 0)
        {
            previewFlameEffect = LightAnimation.Normalize(effect);
            flamePreview = true;
            previewFlame = LightColour.Normalize(colour);
            Tick();
        }

        /// <summary>
        /// Each channel previews only while its Dirty flag is set. Zeroing nextRead makes the tick
        /// re-read the saved values, so a channel that is not dirty shows its current saved state.
        /// </summary>
        internal void PreviewChannels(ColourChannels channels)
        {
            preview = channels.Light.Dirty;
            previewColour = channels.Light.Selected;
            previewEffect = channels.Light.SelectedEffect;
            flamePreview = channels.Source.Dirty;
            previewFlame = channels.Source.Selected;
            previewFlameEffect = channels.Source.SelectedEffect;
            nextRead = 0f;
            Tick();
        }

        /// <summary>
        /// Needs a flame, a valid colour and edit rights, and it flashes the access check. If
        /// claiming ownership does not take effect at once, it returns false without writing. The
        /// effect is stored as 0 whenever the colour is 0. savedFlame is refreshed by the forced
        /// re-read in Tick.
        /// </summary>
        internal bool CommitFlame(int colour, int effect = 0)
        {
            if (!HasFlame || !LightColour.IsValid(colour) || !CanEdit(Player.m_localPlayer, true)) return false;
            view.ClaimOwnership();
            if (!view.IsOwner()) return false;
            view.GetZDO().Set("LightUpYourWorld.Flame", colour);
            view.GetZDO().Set("LightUpYourWorld.FlameEffect", colour == 0 ? 0 : LightAnimation.Normalize(effect));
            flamePreview = false;
            nextRead = 0f;
            Tick();
            return true;
        }

        internal void EndPreview()
        {
            flamePreview = false;
            preview = false;
            nextRead = 0f;
            Tick();
        }

        /// <summary>
        /// Requires a living player within 8 units of the piece and passes flash on to the game's
        /// area access check.
        /// </summary>
        internal bool CanEdit(Player player, bool flash)
        {
            return player && Ready && !player.IsDead() &&
                Vector3.Distance(player.transform.position, transform.position) <= 8f &&
                PrivateArea.CheckAccess(transform.position, 0f, flash, false);
        }

        /// <summary>
        /// Follows the same rules as CommitFlame for the light channel. It also sets saved
        /// directly, so the tick shows the new colour even before the re-read.
        /// </summary>
        internal bool Commit(int colour, int effect = 0)
        {
            if (!LightColour.IsValid(colour) || !CanEdit(Player.m_localPlayer, true)) return false;
            view.ClaimOwnership();
            if (!view.IsOwner()) return false;
            view.GetZDO().Set(LightColour.SaveKey, colour);
            view.GetZDO().Set("LightUpYourWorld.Effect", colour == 0 ? 0 : LightAnimation.Normalize(effect));
            saved = colour;
            preview = false;
            nextRead = 0f;
            Tick();
            return true;
        }

        /// <summary>
        /// Puts the lights and renderers back to their originals without touching the ZDO, so the
        /// saved choices remain for next time.
        /// </summary>
        internal void RestoreForUnload()
        {
            flames.Dispose();
            foreach (KeyValuePair<Light, Color> pair in originals)
                if (pair.Key) pair.Key.color = pair.Value;
        }
    }

    /// <summary>
    /// Recolours the visible flame, glow and emission materials of one piece. It works per renderer
    /// material slot through MaterialPropertyBlocks, leaving shared materials unmodified, and it
    /// remembers enough to restore each slot.
    /// </summary>
    internal sealed class FlameVisuals
    {
        private sealed class Entry
        {
            public Renderer renderer;
            public int slot;
            /// <summary>
            /// Packed colour last written to this slot; 0 means restored or never applied, which
            /// RestoreEntry uses to skip untouched slots.
            /// </summary>
            public int last;
            /// <summary>
            /// Shared by every slot of one particle renderer. Only the entry with ownsParticles
            /// drives or resets it.
            /// </summary>
            public ParticleColours particles;
            public bool particle;
            public bool ownsParticles;
            public bool warned;
            public float nextAttempt;
            public readonly Dictionary<string, Color> colours = new Dictionary<string, Color>();
            public readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
            /// <summary>
            /// Neutral textures acquired from NeutralTextures for the captured textures. It is
            /// empty until the first non-zero Apply.
            /// </summary>
            public readonly Dictionary<string, Texture> neutral = new Dictionary<string, Texture>();
            public readonly MaterialPropertyBlock working = new MaterialPropertyBlock();
        }
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Material array last seen for each renderer. A renderer whose array is unchanged is
        /// skipped by Discover.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> inspected = new Dictionary<Renderer, Material[]>();
        private readonly List<Renderer> dead = new List<Renderer>();
        /// <summary>
        /// Last packed colour applied; -1 forces the next Apply to count as a change.
        /// </summary>
        private int applied = -1;
        private float nextApply;
        internal bool Available => entries.Count > 0;
        internal int Count => entries.Count;

        /// <summary>
        /// Prefers a particle system's original colour, then the first captured colour with any
        /// brightness, then the fallback (WorldLight passes the light's original).
        /// </summary>
        internal Color OriginalColour(Color fallback)
        {
            Color colour;
            foreach (Entry entry in entries)
                if (entry.particles != null && entry.particles.TryOriginalColour(out colour))
                    return colour;
            foreach (Entry entry in entries)
                foreach (Color value in entry.colours.Values)
                    if (Strength(value) > 0f) return value;
            return fallback;
        }

        /// <summary>
        /// A name-only test: with empty shader and renderer names, only the material-name rules can
        /// match. For example, "Fire_Torch" passes through the "fire_" prefix, while "smoke_fire"
        /// is excluded.
        /// </summary>
        internal static bool IsFlame(string name)
        {
            return !VisualRules.Excluded(name) && VisualRules.EffectMesh(name, "", "");
        }

        internal static bool IsFireMesh(string material, string shader)
        {
            return VisualRules.EffectMesh(material, shader, "");
        }

        /// <summary>
        /// Brightest channel; for example (0.2, 0, 0.05) gives 0.2.
        /// </summary>
        private static float Strength(Color c) { return Mathf.Max(c.r, Mathf.Max(c.g, c.b)); }

        /// <summary>
        /// Compares slot by slot by reference, so the same materials in a new order count as
        /// different.
        /// </summary>
        private static bool SameMaterials(Material[] a, Material[] b)
        {
            if (a.Length != b.Length) return false;
            for (int index = 0; index < a.Length; index++) if (a[index] != b[index]) return false;
            return true;
        }

        /// <summary>
        /// Hands each captured texture back to NeutralTextures, but only when neutral copies were
        /// acquired. Clearing neutral makes Apply acquire again.
        /// </summary>
        private static void Release(Entry e)
        {
            foreach (Texture texture in e.textures.Values)
                if (e.neutral.Count > 0) NeutralTextures.Release(texture);
            e.neutral.Clear();
        }

        /// <summary>
        /// Prunes destroyed renderers from both lists, then inspects every renderer of this piece
        /// (nested pieces excluded) whose material array changed. Stale entries for such a renderer
        /// are reset to the new material's own values and dropped before new entries are built, one
        /// entry per material slot.
        /// </summary>
        internal void Discover(WorldLight owner)
        {
            dead.Clear();
            foreach (var pair in inspected) if (!pair.Key) dead.Add(pair.Key);
            foreach (Renderer item in dead) inspected.Remove(item);
            for (int index = entries.Count - 1; index >= 0; index--)
                if (!entries[index].renderer)
                {
                    Release(entries[index]);
                    entries.RemoveAt(index);
                }
            Piece owningPiece = owner.GetComponent<Piece>();
            foreach (Renderer renderer in owner.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer || renderer.GetComponentInParent<Piece>() != owningPiece) continue;
                Material[] materials = renderer.sharedMaterials;
                Material[] seen;
                if (inspected.TryGetValue(renderer, out seen) && SameMaterials(seen, materials)) continue;
                for (int index = entries.Count - 1; index >= 0; index--)
                    if (entries[index].renderer == renderer)
                    {
                        RestoreEntry(entries[index], false);
                        Release(entries[index]);
                        entries.RemoveAt(index);
                    }
                inspected[renderer] = materials;
                // Particle renderers always count as effect meshes, whatever their material names.
                bool particle = renderer is ParticleSystemRenderer;
                Renderer native = NativeVisuals.Find<Renderer>(owner, renderer);
                ParticleColours particles = null;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material material = materials[index];
                    if (!material) continue;
                    string shaderName = material.shader ? material.shader.name : "";
                    if (VisualRules.Excluded(renderer.name + " " + material.name)) continue;
                    bool effectMesh = particle || VisualRules.EffectMesh(material.name, shaderName, renderer.name);
                    // Base values come from the matching native material when its shader name is
                    // the same; otherwise the current material is used, for example when the
                    // native renderer has fewer slots.
                    Material nativeMaterial = native && index < native.sharedMaterials.Length
                        ? native.sharedMaterials[index] : material;
                    if (!nativeMaterial || !nativeMaterial.shader || nativeMaterial.shader.name != shaderName)
                        nativeMaterial = material;
                    Entry entry = new Entry { renderer = renderer, slot = index, particle = particle };
                    MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(propertyBlock, index);
                    // A per-renderer property block value overrides the material, so it is
                    // captured in preference.
                    if (effectMesh)
                        foreach (string key in VisualRules.EffectKeys)
                            if (material.HasProperty(key))
                                entry.colours[key] = propertyBlock.HasColor(key) ? propertyBlock.GetColor(key) : nativeMaterial.GetColor(key);
                    // On other meshes an emission colour is captured only if the native value is
                    // brighter than 0.0001, so materials with black emission are left alone.
                    foreach (string key in VisualRules.EmissionKeys)
                        if (material.HasProperty(key) && (effectMesh || Strength(nativeMaterial.GetColor(key)) > 0.0001f))
                            entry.colours[key] = propertyBlock.HasColor(key) ? propertyBlock.GetColor(key) : nativeMaterial.GetColor(key);
                    // Only the first particle-bearing slot creates and owns the ParticleColours;
                    // later slots of the same renderer share it.
                    if (particle && particles == null)
                    {
                        particles = new ParticleColours(renderer.GetComponent("ParticleSystem"),
                            VisualRules.GradientMapped(shaderName),
                            native ? native.GetComponent("ParticleSystem") : null);
                        entry.ownsParticles = true;
                    }
                    entry.particles = particles;
                    // A slot with no captured colour and no usable particle colours is dropped.
                    if (entry.colours.Count == 0 && (entry.particles == null || !entry.particles.Available)) continue;
                    // Main and flow textures are captured only for effect meshes that are not
                    // gradient-mapped particles. Emission maps are captured whenever the slot is
                    // an effect mesh or has captured colours.
                    if (effectMesh && !VisualRules.GradientMapped(shaderName))
                    {
                        CaptureTexture(entry, nativeMaterial, propertyBlock, "_MainTex");
                        if (VisualRules.FlowingEffect(shaderName))
                            foreach (string key in VisualRules.FlowColourTextures)
                                CaptureTexture(entry, nativeMaterial, propertyBlock, key);
                    }
                    foreach (string key in new[] { "_EmissionMap", "_EmissiveTex", "_EmissiveMap" })
                        if (effectMesh || entry.colours.Count > 0) CaptureTexture(entry, nativeMaterial, propertyBlock, key);
                    entries.Add(entry);
                    // A new entry forces the next Apply to write even if the packed colour is
                    // unchanged.
                    applied = -1;
                }
            }
        }

        /// <summary>
        /// A block texture wins over the material's. A null texture is never stored, so it is never
        /// swapped for a neutral one.
        /// </summary>
        private static void CaptureTexture(Entry entry, Material material, MaterialPropertyBlock block, string key)
        {
            if (!material.HasProperty(key)) return;
            Texture texture = block.HasTexture(key) ? block.GetTexture(key) : material.GetTexture(key);
            if (texture) entry.textures[key] = texture;
        }

        /// <summary>
        /// With restoreColours the captured colours and textures are written back. Without it, the
        /// current material's values are written instead, so a renderer whose materials changed
        /// shows its new material rather than old captured values. Particles are reset by the
        /// owning entry every time, but the block is touched only if something was applied.
        /// </summary>
        private static void RestoreEntry(Entry e, bool restoreColours = true)
        {
            if (!e.renderer) { e.last = 0; return; }
            if (e.ownsParticles && e.particles != null) e.particles.Apply(0, true);
            if (e.renderer && e.last != 0)
            {
                e.renderer.GetPropertyBlock(e.working, e.slot);
                if (restoreColours)
                    foreach (KeyValuePair<string, Color> pair in e.colours) e.working.SetColor(pair.Key, pair.Value);
                else
                    foreach (KeyValuePair<string, Color> pair in e.colours)
                    {
                        Material[] current = e.renderer.sharedMaterials;
                        if (e.slot < current.Length && current[e.slot] && current[e.slot].HasProperty(pair.Key))
                            e.working.SetColor(pair.Key, current[e.slot].GetColor(pair.Key));
                    }
                foreach (KeyValuePair<string, Texture> pair in e.textures)
                {
                    Material[] current = e.renderer.sharedMaterials;
                    Texture texture = restoreColours ? pair.Value
                        : e.slot < current.Length && current[e.slot] && current[e.slot].HasProperty(pair.Key)
                        ? current[e.slot].GetTexture(pair.Key) : null;
                    e.working.SetTexture(pair.Key, texture);
                }
                // The slot may have disappeared since capture, so the block is written only while
                // the slot still exists.
                if (e.slot < e.renderer.sharedMaterials.Length) e.renderer.SetPropertyBlock(e.working, e.slot);
            }
            e.last = 0;
        }

        /// <summary>
        /// A new packed value applies immediately. An unchanged non-zero value is reapplied at most
        /// every 0.1 s, and an unchanged 0 returns at once. Entries that threw wait 5 s before the
        /// next attempt.
        /// </summary>
        internal void Apply(int packed)
        {
            bool changed = packed != applied;
            if (!changed && (packed == 0 || Time.unscaledTime < nextApply)) return;
            nextApply = Time.unscaledTime + 0.1f;
            foreach (Entry entry in entries)
            {
                if (!entry.renderer || Time.unscaledTime < entry.nextAttempt) continue;
                try
                {
                    if (packed == 0) { RestoreEntry(entry); continue; }
                    // Inactive renderers keep their old last value and are written on a later pass
                    // once active.
                    if (!entry.renderer.gameObject.activeInHierarchy) continue;
                    if (entry.ownsParticles && entry.particles != null)
                        entry.particles.Apply(packed, changed || entry.last != packed);
                    entry.renderer.GetPropertyBlock(entry.working, entry.slot);
                    // When particle colours are available, the material colours are recoloured
                    // towards white and the chosen colour is applied through the particle system.
                    Color chosen = entry.particle && entry.particles != null && entry.particles.Available
                        ? Color.white : WorldLight.Unpack(packed);
                    foreach (KeyValuePair<string, Color> pair in entry.colours)
                        entry.working.SetColor(pair.Key, ParticleColours.Recolour(pair.Value, chosen));
                    if (entry.neutral.Count == 0)
                        foreach (KeyValuePair<string, Texture> pair in entry.textures)
                            entry.neutral[pair.Key] = NeutralTextures.Acquire(pair.Value);
                    foreach (KeyValuePair<string, Texture> pair in entry.neutral)
                        entry.working.SetTexture(pair.Key, pair.Value);
                    entry.renderer.SetPropertyBlock(entry.working, entry.slot);
                    entry.last = packed;
                }
                catch (Exception exception)
                {
                    entry.nextAttempt = Time.unscaledTime + 5f;
                    if (!entry.warned)
                        LightUpYourWorldPlugin.Warn("Visible light effect " + entry.renderer.name +
                            " could not be updated: " + exception.GetBaseException().Message);
                    entry.warned = true;
                }
            }
            // Recorded even when some entries were skipped; the 0.1 s reapplication catches those
            // up.
            applied = packed;
        }

        internal void Restore()
        {
            // Resetting applied makes the next non-zero Apply count as a change. Clearing
            // nextAttempt lets entries that threw be retried immediately.
            applied = -1;
            foreach (Entry entry in entries)
            {
                try { RestoreEntry(entry); }
                catch (Exception exception)
                {
                    if (!entry.warned) LightUpYourWorldPlugin.Warn("Light reset: " + exception.GetBaseException().Message);
                    entry.warned = true;
                }
                entry.nextAttempt = 0f;
            }
        }

        /// <summary>
        /// Available is false afterwards. Clearing inspected makes the next Discover inspect every
        /// renderer again.
        /// </summary>
        internal void Dispose()
        {
            Restore();
            foreach (Entry entry in entries) Release(entry);
            entries.Clear();
            inspected.Clear();
        }
    }

    /// <summary>
    /// Classifies materials, shaders and renderers by case-insensitive name fragments.
    /// </summary>
    internal static class VisualRules
    {
        internal static readonly string[] EmissionKeys = { "_EmissionColor", "_EmissiveColor", "_GlowColor", "_NoiseGlowColor" };
        internal static readonly string[] EffectKeys = { "_Color", "_TintColor", "_BaseColor", "_ColorTop", "_ColorBottom", "_Color1", "_Color2", "_StartColor", "_EndColor", "_FlowColor", "_FoamColor" };
        internal static readonly string[] FlowColourTextures = { "_FoamTex", "_FlowTexture" };
        /// <summary>
        /// For example "Ash_pile" is excluded through the "ash_" prefix, while "flash" is not,
        /// since it neither equals "ash" nor contains " ashes". The " ashes" test needs a leading
        /// space, as in combined "renderer material" names.
        /// </summary>
        internal static bool Excluded(string name)
        {
            string lower = (name ?? "").ToLowerInvariant();
            return lower.Contains("smoke") || lower.Contains("steam") || lower.Contains("dust") ||
                lower == "ash" || lower.StartsWith("ash_") || lower.Contains(" ashes") || lower.Contains("mistarea");
        }
        /// <summary>
        /// Both "gradient" and "particle" must appear in the shader name.
        /// </summary>
        internal static bool GradientMapped(string shader)
        {
            string lower = (shader ?? "").ToLowerInvariant();
            return lower.Contains("gradient") && lower.Contains("particle");
        }
        /// <summary>
        /// Only these four exact shader names count.
        /// </summary>
        internal static bool FlowingEffect(string shader)
        {
            string lower = (shader ?? "").ToLowerInvariant();
            return lower == "custom/flow" || lower == "custom/flowopaque" || lower == "custom/blob" || lower == "custom/bonemass";
        }

        /// <summary>
        /// Excluded names and the custom/piece shader always fail. Because &amp;&amp; binds tighter
        /// than ||, the flametal exception applies only to the "flame" material test:
        /// "flametal_mat" fails that test but still passes with a fire shader. The combined name
        /// also matches renderer names such as "wisp" or "glow".
        /// </summary>
        internal static bool EffectMesh(string material, string shader, string renderer)
        {
            string lowerMaterial = (material ?? "").ToLowerInvariant();
            string lowerShader = (shader ?? "").ToLowerInvariant();
            string name = (lowerMaterial + " " + lowerShader + " " + renderer).ToLowerInvariant();
            if (Excluded(name) || lowerShader == "custom/piece") return false;
            return FlowingEffect(lowerShader) || lowerMaterial.Contains("flame") && !lowerMaterial.Contains("flametal") ||
                lowerMaterial.StartsWith("fire_") || lowerShader.Contains("fire") || lowerShader.Contains("flame") ||
                name.Contains("demister_ball") || lowerMaterial.Contains("yagluthsoul") ||
                name.Contains("wisp") || name.Contains("halo") || name.Contains("glow") || name.Contains("lightshaft");
        }
    }
}

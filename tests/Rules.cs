/*
 * Checks the rules beneath the player jobs, one fact per test. The facts cover packed colours and
 * effects, the source flags, refreshes over a pending preview, pulse and cycle timing, parsing of
 * favourites, which meshes count as flames, menu scale, particle recolouring, shared grey textures
 * and prefab matching. Most tests call static helpers with hand-built values; the last one starts
 * a world to get a real torch and its prefab.
 */
using System.Collections.Generic;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LightUpYourWorld.Tests {
    // The rules that the jobs rest on.
    public class Rules {
        [Fact]
        public void PackingTellsBlackFromNoColourAndNormalisesInvalidValues() {
            // Bit 24 marks that a colour is set, so black packs to 0x1000000, which differs from 0
            // (no colour); 255, 128, 0 packs to 0x1FF8000.
            int black = WorldLight.Pack(Color.black);
            Assert.Equal(0x1000000, black);
            Assert.Equal(new Color(0f, 0f, 0f), WorldLight.Unpack(black));
            Assert.Equal(0x1FF8000, LightColour.Pack(255, 128, 0));
            // Any value that is not validly packed becomes 0: 0x2FF8000 has a bit above the flag,
            // and -1 has every bit set. Effect 3 also becomes 0.
            Assert.Equal(0, LightColour.Normalize(0x2FF8000));
            Assert.Equal(0, LightColour.Normalize(-1));
            Assert.Equal(0x1FF8000, LightColour.Normalize(0x1FF8000));
            Assert.Equal(0, LightAnimation.Normalize(3));
        }

        [Fact]
        public void SourceIsToggledOrChosenByOneSideAlone() {
            // As asserted, either of the last two flags alone gives true, and so do the first two
            // together with the third; the first with the last two gives false, as do the first
            // two alone.
            Assert.True(ColourChannels.RequestedSource(false, false, false, true));
            Assert.False(ColourChannels.RequestedSource(true, false, true, true));
            Assert.True(ColourChannels.RequestedSource(false, false, true, false));
            Assert.False(ColourChannels.RequestedSource(true, true, false, false));
            Assert.True(ColourChannels.RequestedSource(true, true, true, false));
            Assert.False(ColourChannels.RequestedSource(false, false, false, false));
        }

        [Fact]
        public void RefreshNeverOverwritesAPendingSession() {
            var channels = new ColourChannels();
            channels.Open(0, 0, 0, 0);
            channels.Light.Preview(LightColour.Pack(1, 2, 3));
            // A pending light preview makes a refresh that brings only a new light colour return
            // false, and the preview is kept.
            Assert.False(channels.Refresh(LightColour.Pack(9, 9, 9), 0, 0, 0));
            Assert.Equal(LightColour.Pack(1, 2, 3), channels.Light.Selected);
            // Source values make the refresh return true and update the source's saved colour and
            // effect; Light.Saved stays 0.
            Assert.True(channels.Refresh(LightColour.Pack(9, 9, 9), 0, LightColour.Pack(4, 4, 4), 1));
            Assert.Equal(LightColour.Pack(4, 4, 4), channels.Source.Saved);
            Assert.Equal(1, channels.Source.SavedEffect);
            Assert.Equal(0, channels.Light.Saved);
        }

        [Fact]
        public void PulseSwingsOverFourSecondsAndCycleTurnsInTwentyFourInEighthSteps() {
            int white = WorldLight.Pack(Color.white), red = LightColour.Pack(255, 0, 0);
            // The pulse, effect 1, is white at 0 s and 4 s and falls to 0.65 grey at 2 s. Time
            // moves in eighths, so 1.37 s reads as 1.25 s while 1.375 s is the next step.
            Assert.Equal(white, LightAnimation.Colour(white, 1, 0));
            Assert.Equal(WorldLight.Pack(new Color(0.65f, 0.65f, 0.65f)), LightAnimation.Colour(white, 1, 2));
            Assert.Equal(white, LightAnimation.Colour(white, 1, 4));
            Assert.Equal(LightAnimation.Colour(white, 1, 1.25), LightAnimation.Colour(white, 1, 1.37));
            Assert.NotEqual(LightAnimation.Colour(white, 1, 1.25), LightAnimation.Colour(white, 1, 1.375));
            // The cycle, effect 2, takes red to cyan at 12 s, half of a 24 s turn, and turns a
            // grey of 128 into 128, 45, 45 at 0 s. Effect 0 returns the colour unchanged, and 0
            // stays 0.
            Assert.Equal(LightColour.Pack(0, 255, 255), LightAnimation.Colour(red, 2, 12));
            Assert.Equal(LightColour.Pack(128, 45, 45), LightAnimation.Colour(LightColour.Pack(128, 128, 128), 2, 0));
            Assert.Equal(red, LightAnimation.Colour(red, 0, 3));
            Assert.Equal(0, LightAnimation.Colour(0, 1, 3));
        }

        [Fact]
        public void FavouritesReadOnlySixHexDigitsInSlotsZeroToNine() {
            Player player = new GameObject("player").AddComponent<Player>();
            var data = (Dictionary<string, string>)AccessTools.Field(typeof(Player), "m_customData").GetValue(player);
            data["LightUpYourWorld.Favourite.0"] = "FF8000";
            data["LightUpYourWorld.Favourite.1"] = "FF80";
            data["LightUpYourWorld.Favourite.2"] = "GG8000";
            Color colour;
            Assert.True(LightFavourites.TryGet(player, 0, out colour));
            Assert.Equal(new Color(1f, 128 / 255f, 0f), colour);
            Assert.False(LightFavourites.TryGet(player, 1, out colour));
            Assert.False(LightFavourites.TryGet(player, 2, out colour));
            // Malformed slots count as empty, so FirstEmpty gives 1; writes to slots 10 and -1 add
            // no entry.
            Assert.Equal(1, LightFavourites.FirstEmpty(player));
            LightFavourites.Set(player, 10, Color.white);
            LightFavourites.Set(player, -1, Color.white);
            Assert.Equal(3, data.Count);
            Assert.False(LightFavourites.TryGet(player, 10, out colour));
        }

        [Fact]
        public void FlamesAreNamedByFireWordsButNotFlametalSmokeOrAsh() {
            // The shader counts as well as the name: fire_torch fails under Custom/Piece, while
            // water passes under Custom/Flow.
            Assert.True(VisualRules.EffectMesh("fire_torch", "Custom/Flame", "flame"));
            Assert.True(VisualRules.EffectMesh("candle_flame", "Standard", ""));
            Assert.True(VisualRules.EffectMesh("water", "Custom/Flow", ""));
            Assert.False(VisualRules.EffectMesh("flametal_bar", "Standard", ""));
            Assert.False(VisualRules.EffectMesh("fire_smoke", "Custom/Flame", ""));
            Assert.False(VisualRules.EffectMesh("fire_torch", "Custom/Piece", ""));
            // Ash is excluded at the start of a name in either case, but not inside cashew.
            Assert.True(VisualRules.Excluded("ash_pile"));
            Assert.True(VisualRules.Excluded("Ash"));
            Assert.False(VisualRules.Excluded("cashew"));
        }

        [Fact]
        public void MenuScalesToFitItsReferenceLayout() {
            // At 1920×1080 the height ratio, 1080/1100, is the smaller one; at 3800×2400 the width
            // gives exactly 2.
            Assert.Equal(1080f / 1100f, MenuLayout.Scale(1920f, 1080f));
            Assert.Equal(2f, MenuLayout.Scale(3800f, 2400f));
        }

        [Fact]
        public void ParticleRecolouringKeepsTheOriginalsAndAlpha() {
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(new Color(0.5f, 0.25f, 0.1f), 0f) }, new[] { new GradientAlphaKey(0.4f, 0f) });
            ParticleSystem native = new GameObject("native").AddComponent<ParticleSystem>(), live = new GameObject("live").AddComponent<ParticleSystem>();
            ParticleSystem.MainModule nativeMain = native.main, liveMain = live.main;
            nativeMain.startColor = new ParticleSystem.MinMaxGradient(gradient);
            liveMain.startColor = new ParticleSystem.MinMaxGradient(new Gradient());
            live.Emit(2);
            var colours = new ParticleColours(live, false, native);
            // Packed 255, 51, 0 is (1, 0.2, 0). Scaled by the native key's brightest channel, 0.5,
            // it gives (0.5, 0.1, 0). The native alpha of 0.4 is kept, 102 as a byte, and the
            // native gradient is left as it was.
            colours.Apply(LightColour.Pack(255, 51, 0));
            Assert.Equal(new Color(0.5f, 0.1f, 0f, 0.4f), live.main.startColor.Evaluate(0f, 0f));
            Assert.Equal(new Color(0.5f, 0.25f, 0.1f, 0.4f), native.main.startColor.Evaluate(0f, 0f));
            var particles = new ParticleSystem.Particle[2];
            live.GetParticles(particles);
            Assert.All(particles, p => Assert.Equal(World.Hex(new Color(0.5f, 0.1f, 0f)), World.Hex(p.startColor)));
            Assert.All(particles, p => Assert.Equal(102, p.startColor.a));
            // Applying 0 puts the native gradient back on the live system and removes its
            // particles.
            colours.Apply(0);
            Assert.Equal(new Color(0.5f, 0.25f, 0.1f, 0.4f), live.main.startColor.Evaluate(0f, 0f));
            Assert.Equal(0, live.particleCount);
        }

        [Fact]
        public void NeutralTexturesAreSharedGreysReleasedByCount() {
            var original = new Texture2D(2, 1, TextureFormat.RGBA32, false) { name = "tex" };
            original.SetPixels32(new[] { new Color32(200, 100, 50, 128), new Color32(10, 20, 30, 255) });
            // Each pixel of the grey copy takes its brightest channel in all three colours and
            // keeps its alpha, so 200, 100, 50 gives 200 and 10, 20, 30 gives 30. The second
            // Acquire returns the same copy, and only the second Release destroys it.
            var copy = (Texture2D)NeutralTextures.Acquire(original);
            Assert.Same(copy, NeutralTextures.Acquire(original));
            Assert.Equal(new[] { new Color32(200, 200, 200, 128), new Color32(30, 30, 30, 255) }, copy.GetPixels32());
            NeutralTextures.Release(original);
            Assert.True(copy);
            NeutralTextures.Release(original);
            Assert.False(copy);
        }

        [Fact]
        public void NativePrefabMatchNeedsTheSameChildNamesAndPlaces() {
            World world = Play.Start();
            var owner = world.Pieces["torch"].GetComponent<WorldLight>();
            Light live = world.Pieces["torch"].transform.GetChild(0).GetComponent<Light>();
            Transform prefab = ZNetScene.instance.GetPrefab(ZDO.Hash("torch")).transform;
            // The live light matches the prefab child that has its name and place; renaming the
            // light, or emptying the prefab of its children, leaves no match.
            Assert.Same(prefab.GetChild(0).GetComponent<Light>(), NativeVisuals.Find<Light>(owner, live));
            live.name = "renamed";
            Assert.Null(NativeVisuals.Find<Light>(owner, live));
            live.name = "light";
            for (int i = prefab.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(prefab.GetChild(i).gameObject);
            Assert.Null(NativeVisuals.Find<Light>(owner, live));
        }
    }
}

/*
 * Plays the mod through the example host's World as a player would, one job per test. Each test
 * gets a fresh world from Play.Start or Play.Open and feeds it scripted lines through Do: keys,
 * waits, moves, hits and peer writes. It then checks what the player sees (the light's colour, HUD
 * text, drawn GUI items, the cursor) or what was stored in the torch's data and the player's
 * custom data. Play.Start deletes the config file first, so the defaults apply unless a test
 * writes the file itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LightUpYourWorld.Tests {
    // One test a job, played through the example host's world.
    public class PlayerJobs {
        [Fact]
        public void LoadsWithEveryPatchAndUnloadsPuttingLightsBack() {
            World world = Play.Open();
            // Only methods patched under the plugin's own ID are collected, named Type.Method and
            // sorted ordinally, so the comparison with the expected ten names does not depend on
            // Harmony's order.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(LightUpYourWorldPlugin.PluginId))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n, System.StringComparer.Ordinal);
            Assert.Equal(new[] { "Character.Damage", "Fireplace.IsBurning", "Fireplace.UpdateFireplace", "GameCamera.UpdateMouseCapture", "HotkeyBar.Update",
                "Hud.UpdateCrosshair", "Piece.Awake", "Player.Interact", "Player.TakeInput", "PlayerController.TakeInput" }, patched);
            Assert.Contains("OpenColourMenu = G", File.ReadAllText(Play.Config));
            // The colour is changed and saved first, so that unloading has a changed light to put
            // back.
            world.Do("hold DownArrow 1", "Return");
            Assert.NotEqual(Play.Original, world.Light());
            world.Do("unload");
            Assert.Equal(Play.Original, world.Light());
            Assert.False(Harmony.HasAnyPatches(LightUpYourWorldPlugin.PluginId));
        }

        [Fact]
        public void PromptShowsOnTheTorchForTheDeviceInUse() {
            // Play.Start removed the config, so the key is G; the plugin's line is appended
            // beneath the game's own hover text, which shows fuel 3.0 of 10.
            World world = Play.Start("look torch");
            Assert.Equal("Standing torch ( 3.0/10 )\n[E] Add fuel\n[<color=yellow><b>G</b></color>] Change light colour", world.Hud.m_hoverText);
            world.Do("gamepad on");
            Assert.EndsWith("\n[<color=yellow><b>LB</b></color>] + [<color=yellow><b>A</b></color>] Change light colour", world.Hud.m_hoverText);
            // Place mode is set straight on the player; the wait lets a frame rebuild the hover
            // text, and the plugin's line is then gone.
            world.Player.m_placeMode = true;
            world.Do("wait 0.1");
            Assert.Equal("Standing torch ( 3.0/10 )\n[E] Add fuel", world.Hud.m_hoverText);
        }

        [Fact]
        public void KeyOpensTheMenuOnTheTorchButNotOnTheBoat() {
            // Pressing G while looking at the lantern leaves the menu shut; the torch, in a fresh
            // world, opens it.
            Play.Start("look lantern", "G");
            Assert.False(Play.MenuOpen);
            Play.Open();
            Assert.True(Play.Shows("Standing torch"));
        }

        [Fact]
        public void ConfiguredKeyOpensTheMenuInsteadOfG() {
            Directory.CreateDirectory(Path.GetDirectoryName(Play.Config));
            File.WriteAllText(Play.Config, "[Controls]\nOpenColourMenu = H\n");
            // The world is built directly because Play.Start would delete the config just written.
            var world = new World();
            world.Do("wait 0.1", "look torch", "G");
            Assert.False(Play.MenuOpen);
            world.Do("H");
            Assert.True(Play.MenuOpen);
            // A key the loader can't read keeps G.
            File.WriteAllText(Play.Config, "[Controls]\nOpenColourMenu = F13\n");
            world = new World();
            world.Do("wait 0.1", "look torch", "G");
            Assert.True(Play.MenuOpen);
            File.Delete(Play.Config);
        }

        [Fact]
        public void WardedTorchIsRefused() {
            // The move puts the player by the warded torch, so the refusal reaches the player as a
            // message and the menu stays shut.
            World world = Play.Start("move 30 0 1", "look warded torch", "G");
            Assert.Equal("You cannot change this light here.", world.Player.m_lastMessage);
            Assert.False(Play.MenuOpen);
        }

        [Fact]
        public void BumperWithInteractOpensWhileInteractAloneFuelsTheFire() {
            World world = Play.Start("gamepad on", "look torch", "JoyUse");
            Assert.False(Play.MenuOpen);
            // Interact alone adds fuel, taking it from 3 to 4; with the bumper held, the same
            // button opens the menu and the fuel stays at 4.
            Assert.Equal(4f, world.Fuel("torch"));
            world.Do("JoyLBumper+JoyUse");
            Assert.True(Play.MenuOpen);
            Assert.Equal(4f, world.Fuel("torch"));
        }

        [Fact]
        public void ArrowsWheelAndBrightnessPreviewWithoutSaving() {
            World world = Play.Open();
            world.Do("hold DownArrow 1");
            Color arrows = world.Light();
            Assert.True(arrows.b > arrows.g);
            // A click at this point on the colour wheel gives a cyan-like colour, and Minus then
            // lowers its brightness.
            world.Do("click 1500 419");
            Color wheel = world.Light();
            Assert.True(wheel.b > wheel.r && wheel.g > wheel.r);
            world.Do("Minus");
            Assert.True(world.Light().b < wheel.b);
            // Nothing was confirmed, so the stored value still reads 0, the value the packing
            // rules keep for no colour.
            Assert.Equal(0, world.Saved());
        }

        [Fact]
        public void EnterSavesTheColourWhichStaysAfterClosing() {
            World world = Play.Open();
            world.Do("hold DownArrow 1", "Return");
            Color chosen = world.Light();
            // Return stores the preview packed by WorldLight.Pack, and the colour outlasts Escape
            // and a further second.
            Assert.Equal(WorldLight.Pack(chosen), world.Saved());
            world.Do("Escape", "wait 1");
            Assert.False(Play.MenuOpen);
            Assert.Equal(chosen, world.Light());
        }

        [Fact]
        public void DeleteRestoresTheOriginalColour() {
            World world = Play.Open();
            // Deleting after a save zeroes the stored value and brings back Original, which is (1,
            // 0.55, 0.2).
            world.Do("hold DownArrow 1", "Return", "Delete");
            Assert.Equal(0, world.Saved());
            Assert.Equal(Play.Original, world.Light());
        }

        [Fact]
        public void EscapeDropsThePreviewAndCloses() {
            World world = Play.Open();
            world.Do("hold DownArrow 1", "Escape");
            Assert.False(Play.MenuOpen);
            Assert.Equal(Play.Original, world.Light());
        }

        [Fact]
        public void WalkingAwayOrDamageCloses() {
            World world = Play.Open();
            // Eleven units away closes the menu; back at the torch, the 0.2 s wait clears the
            // input block left after closing before G reopens it.
            world.Do("move 11 0 0");
            Assert.False(Play.MenuOpen);
            world.Do("move 0 0 0", "wait 0.2", "G", "wait 0.35");
            Assert.True(Play.MenuOpen);
            world.Do("hit 5");
            Assert.False(Play.MenuOpen);
        }

        [Fact]
        public void GameTakesNoInputWhileOpenAndJustAfter() {
            World world = Play.Open();
            // Stick, hotbar and interact input given while the menu is open leave the position,
            // the hotbar slot and the fuel unchanged.
            world.Do("stick left 1 0 0.2", "JoyHotbarRight", "JoyUse");
            Assert.False(LightUpYourWorldPlugin.CanTakeInput(world.Player));
            Assert.Equal(0f, world.Player.transform.position.x);
            Assert.Equal(0, world.Hotbar.m_selected);
            Assert.Equal(3f, world.Fuel("torch"));
            world.Do("Escape");
            // Input stays blocked just after Escape and comes back only after 0.2 s, when the
            // hotbar step reaches slot 1.
            Assert.False(LightUpYourWorldPlugin.CanTakeInput(world.Player));
            world.Do("wait 0.2", "JoyHotbarRight");
            Assert.True(LightUpYourWorldPlugin.CanTakeInput(world.Player));
            Assert.Equal(1, world.Hotbar.m_selected);
        }

        [Fact]
        public void ButtonBLeavesFavouritesThenDropsThePreviewThenCloses() {
            // The right stick changes the colour and Y opens favourites. Each B then goes back one
            // level: it leaves favourites with the preview kept, then drops the preview with the
            // menu still open, then closes.
            World world = Play.Start("gamepad on", "look torch", "JoyLBumper+JoyUse", "wait 0.35", "stick right 0 1 1", "JoyButtonY");
            Assert.True(Play.Shows("Choose a slot"));
            world.Do("JoyButtonB");
            Assert.True(Play.Shows("Y · Open favourites"));
            Assert.NotEqual(Play.Original, world.Light());
            world.Do("JoyButtonB");
            Assert.True(Play.MenuOpen);
            Assert.Equal(Play.Original, world.Light());
            world.Do("JoyButtonB");
            Assert.False(Play.MenuOpen);
        }

        [Fact]
        public void SourceColoursTheFlameAndParticlesButNotTheLight() {
            World world = Play.Open();
            // C switches to the source channel, which is saved under the Flame key instead of
            // Colour.
            world.Do("C", "hold DownArrow 1", "Return");
            Color chosen = WorldLight.Unpack(world.Saved("Flame"));
            // The flame and the particles are each recoloured from their own original colour, and
            // the flame texture is replaced by a neutral copy.
            Assert.Equal(ParticleColours.Recolour(new Color(1f, 0.6f, 0.25f), chosen), world.Flame().GetColor("_Color"));
            Assert.Equal("LightUpYourWorld neutral flame_tex", world.Flame().GetTexture("_MainTex").name);
            Assert.Equal(ParticleColours.Recolour(new Color(1f, 0.4f, 0f), chosen), world.Particles().main.startColor.Evaluate(0f, 0f));
            var particles = new ParticleSystem.Particle[8];
            world.Particles().GetParticles(particles);
            // Particles that are already alive are recoloured too, and the light itself keeps
            // Original.
            Assert.All(particles, p => Assert.True(p.startColor.b > p.startColor.g));
            Assert.Equal(Play.Original, world.Light());
        }

        [Fact]
        public void LampHasNoSourceToColour() {
            Play.Open("lamp").Do("C");
            // The lamp has no loaded visible effect, so the message shows and the source item is
            // drawn disabled.
            Assert.True(Play.Shows("No editable visible effect has loaded on this light yet."));
            Assert.False(Play.Drawn("Source · appearance").Enabled);
        }

        [Fact]
        public void EffectStepsAndAnAppliedPulseChangesTheLightOverTime() {
            World world = Play.Open();
            // E steps through Gentle pulse, Colour cycle and Steady and then wraps round, so the
            // fourth press lands on Gentle pulse, which Return stores as effect 1.
            world.Do("E");
            Assert.True(Play.Shows("Effect: Gentle pulse"));
            world.Do("E");
            Assert.True(Play.Shows("Effect: Colour cycle"));
            world.Do("E");
            Assert.True(Play.Shows("Effect: Steady"));
            world.Do("E", "Return", "Escape");
            Assert.Equal(1, world.Saved("Effect"));
            Color before = world.Light();
            world.Do("wait 1");
            Assert.NotEqual(before, world.Light());
        }

        [Fact]
        public void FavouritesAreSavedPreviewedAndCleared() {
            World world = Play.Open();
            // F saves the colour into slot 0 as six hex digits with no hash sign; the player's
            // custom data is read here by reflection.
            world.Do("hold DownArrow 1", "F");
            var data = (Dictionary<string, string>)AccessTools.Field(typeof(Player), "m_customData").GetValue(world.Player);
            Assert.Equal(World.Hex(world.Light()), "#" + data["LightUpYourWorld.Favourite.0"]);
            // Tab opens favourites on an empty slot, so Return only reports that; LeftArrow moves
            // to slot 0, and Return there previews the saved colour.
            world.Do("Escape", "wait 0.2", "G", "wait 0.35", "Tab", "Return");
            Assert.True(Play.Shows("Empty slot. Save your current colour first."));
            world.Do("LeftArrow", "Return");
            Assert.Equal(World.Hex(world.Light()), "#" + data["LightUpYourWorld.Favourite.0"]);
            world.Do("Tab", "Delete");
            // Delete removes the entry itself, so the dictionary ends up empty.
            Assert.Empty(data);
        }

        [Fact]
        public void FueledFireKeepsItsFuelWhileAnEmptyOneStaysOut() {
            World world = Play.Start();
            Fireplace torch = world.Pieces["torch"].GetComponent<Fireplace>();
            // At one second per fuel unit, two seconds would burn 2, yet the torch keeps 3 and
            // burns without the infinite-fuel flag, while the campfire stays out.
            torch.m_secPerFuel = 1f;
            world.Do("wait 2");
            Assert.Equal(3f, world.Fuel("torch"));
            Assert.True(torch.IsBurning());
            Assert.False(torch.m_infiniteFuel);
            Assert.False(world.Pieces["campfire"].GetComponent<Fireplace>().IsBurning());
            // Fuel forced to 0 in the torch's data reads back as 3 a frame later.
            world.Zdo("torch").Set(ZDOVars.s_fuel, 0f);
            world.Do("wait 0.1");
            Assert.Equal(3f, world.Fuel("torch"));
        }

        [Fact]
        public void AnotherPeersColourShowsUnlessAPreviewIsPending() {
            World world = Play.Start("peer torch 0000FF", "wait 0.3");
            Assert.Equal(new Color(0f, 0f, 1f), world.Light());
            // With the menu open and no preview, a peer's red still replaces the light and is
            // drawn as a red swatch.
            world.Do("look torch", "G", "wait 0.35", "peer torch FF0000", "wait 0.3");
            Assert.Equal(new Color(1f, 0f, 0f), world.Light());
            Assert.Contains(GUI.Drawn, d => d.Kind == "texture" && d.Color == new Color(1f, 0f, 0f));
            world.Do("hold DownArrow 1");
            Color preview = world.Light();
            // Once a preview is pending, a peer's green changes neither the light nor the notice
            // about the unsaved preview.
            world.Do("peer torch 00FF00", "wait 0.3");
            Assert.Equal(preview, world.Light());
            Assert.True(Play.Shows("Unsaved Light preview"));
        }

        [Fact]
        public void OpeningFreesTheCursorAndClosingGivesItBack() {
            World world = Play.Start("look torch");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
            // The cursor is freed as soon as G is read, with no wait for the opening delay.
            world.Do("G");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            world.Do("Escape");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
        }
    }
}

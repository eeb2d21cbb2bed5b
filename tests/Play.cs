using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

// Patches and the engine's state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LightUpYourWorld.Tests {
    // Drives the example host's world as a player does, and reads what the player sees.
    internal static class Play {
        internal const string Config = "BepInEx/config/valheim.lightupyourworld.cfg";

        /// <summary>
        /// A new world with the default config, its lights found, after these lines.
        /// </summary>
        internal static World Start(params string[] lines) {
            if (File.Exists(Config)) File.Delete(Config);
            var world = new World();
            world.Do("wait 0.1");
            world.Do(lines);
            return world;
        }

        internal static void Do(this World world, params string[] lines) {
            foreach (string line in lines) Assert.True(world.Run(line), line);
        }

        /// <summary>
        /// Looks at the torch, opens the menu with G and waits out the opening delay.
        /// </summary>
        internal static World Open(string piece = "torch") {
            return Start("look " + piece, "G", "wait 0.35");
        }

        internal static bool MenuOpen { get { return GUI.Drawn.Count > 0; } }
        internal static bool Shows(string text) { return GUI.Drawn.Any(d => d.Text == text); }
        internal static GUIDraw Drawn(string text) { return GUI.Drawn.First(d => d.Text == text); }

        internal static Color Light(this World world, string piece = "torch") {
            return world.Pieces[piece].transform.GetComponentInChildren<Light>(true).color;
        }

        internal static int Saved(this World world, string key = "Colour") {
            return world.Zdo("torch").GetInt("LightUpYourWorld." + key);
        }

        /// <summary>
        /// The flame material's value as drawn: its property block over the material.
        /// </summary>
        internal static MaterialPropertyBlock Flame(this World world) {
            var block = new MaterialPropertyBlock();
            world.Pieces["torch"].transform.GetComponentInChildren<MeshRenderer>(true).GetPropertyBlock(block, 0);
            return block;
        }

        internal static ParticleSystem Particles(this World world, string piece = "torch") {
            return world.Pieces[piece].transform.GetComponentInChildren<ParticleSystem>(true);
        }

        internal static readonly Color Original = new Color(1f, 0.55f, 0.2f);
    }
}

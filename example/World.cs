/*
 * Builds a small scene and plays the loader's, the engine's and the game's part so the plug-in can
 * be driven one command at a time. The constructor registers inactive prefab copies of five
 * pieces, adds the plug-in to the loader object, and only then places the live pieces and a ward.
 * Run splits a line into words and numbers and hands it to Command, which moves the world through
 * Frame or Frames, each a fixed step of 1/60 s with the given keys, buttons and sticks held. After
 * every command, Run lets all input go. Report reads back the crosshair, the cursor, the menu and
 * each piece's light, flame, particles and fuel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LightUpYourWorld;
using UnityEngine;

namespace Example {
    // Plays the loader's, the engine's and the game's part: builds a small world from the
    // stand-ins, loads the plug-in, places the pieces and runs the player's commands.
    internal sealed class World {
        /// <summary>
        /// One frame at 60 frames a second. Frames turns seconds into a count of these, so 2
        /// seconds gives 120 frames.
        /// </summary>
        internal const float Step = 1f / 60f;
        internal const string Help = "Commands, one a line:\n" +
            "  look NAME | look none          what the player looks at (torch, lamp, lantern, warded torch, campfire)\n" +
            "  NAMES                          keys (G, Return, Tab, ...) or buttons (JoyUse, JoyLBumper, ...), joined by +, pressed for a frame\n" +
            "  hold NAMES SECONDS             the same, held\n" +
            "  stick left|right X Y SECONDS   a stick held that far\n" +
            "  click X Y | drag X1 Y1 X2 Y2   the mouse, in screen coordinates\n" +
            "  move X Y Z | hit DAMAGE        the player's position; damage to the player\n" +
            "  gamepad on|off | wait SECONDS\n" +
            "  peer NAME RRGGBB               another player saves that Light colour on the piece\n" +
            "  unload                         the loader's object is destroyed, as when the game closes";
        /// <summary>
        /// The ward built in the constructor has radius 5 and sits on the warded torch at x=30. The
        /// plain torch at x=2 is 28 away from it, so only the warded torch lies inside the ward.
        /// </summary>
        private static readonly Dictionary<string, Vector3> Places = new Dictionary<string, Vector3> {
            { "torch", new Vector3(2f, 0f, 0f) }, { "lamp", new Vector3(-2f, 0f, 0f) },
            { "lantern", new Vector3(0f, 0f, 3f) }, { "warded torch", new Vector3(30f, 0f, 0f) },
            { "campfire", new Vector3(0f, 0f, -3f) }
        };
        /// <summary>
        /// These are the localisation tokens behind each Piece.m_name. The torch and the warded
        /// torch share one token, so both localise to "Standing torch". Object names stay the
        /// command names ("torch", "lamp", ...).
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string> {
            { "torch", "piece_groundtorch" }, { "lamp", "piece_lamp" }, { "lantern", "piece_lantern" }, { "warded torch", "piece_groundtorch" },
            { "campfire", "piece_firepit" }
        };
        internal readonly Player Player;
        internal readonly Hud Hud;
        internal readonly HotkeyBar Hotbar;
        internal readonly GameObject Loader;
        internal readonly Dictionary<string, GameObject> Pieces = new Dictionary<string, GameObject>();
        /// <summary>
        /// This is the fuel item given to every fire. Fireplace.GetHoverText and Player.Interact
        /// treat a fire whose m_fuelItem is unset as one that can't be fed.
        /// </summary>
        private readonly ItemDrop wood;

        internal World() {
            Engine.Clear();
            // With every menu and the gamepad off, Player.InputFree is true and GameCamera is free
            // to capture the cursor.
            ZInput.m_gamepadActive = Menu.m_visible = InventoryGui.m_visible = TextInput.m_visible = global::Console.m_visible = false;
            // Clears ZCursor.IsRequested, so GameCamera.UpdateMouseCapture locks and hides the
            // cursor on its next LateUpdate.
            ZCursor.Hide();
            var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            scene.gameObject.AddComponent<ZNet>();
            Hud = new GameObject("Hud").AddComponent<Hud>();
            new GameObject("GameCamera").AddComponent<GameCamera>();
            Hotbar = new GameObject("HotkeyBar").AddComponent<HotkeyBar>();
            Localization.instance.m_translations["piece_groundtorch"] = "Standing torch";
            Localization.instance.m_translations["piece_lamp"] = "Lamp";
            Localization.instance.m_translations["piece_lantern"] = "Lantern";
            Localization.instance.m_translations["piece_firepit"] = "Campfire";
            var woodItem = new GameObject("Wood");
            woodItem.SetActive(false);
            wood = woodItem.AddComponent<ItemDrop>();
            var player = new GameObject("Player");
            Player = player.AddComponent<Player>();
            player.AddComponent<PlayerController>();
            // These prefab copies stay inactive. ZNetScene.GetPrefab finds them by ZDO.Hash of the
            // object name, such as "lantern".
            foreach (string name in Places.Keys) scene.m_prefabs.Add(Place(name, true));
            // The loader adds the plug-in before any piece is placed.
            Loader = new GameObject("BepInEx_Manager");
            // The plug-in must exist before the live pieces below are activated.
            Loader.AddComponent<LightUpYourWorldPlugin>();
            // The live copies are kept under the names that look, peer and Report use.
            foreach (string name in Places.Keys) Pieces[name] = Place(name, false);
            var ward = new GameObject("guard_stone");
            ward.transform.position = Places["warded torch"];
            // With m_permitted left false, PrivateArea.CheckAccess refuses any point within 5 plus
            // the asked radius of x=30.
            ward.AddComponent<PrivateArea>().m_radius = 5f;
            // A first frame lets the components update, so the opening Report shows that state.
            Frame();
        }

        /// <summary>
        /// A piece as its prefab holds it: the network view, the children, the piece last, woken
        /// once built. A prefab stays inactive, so nothing on it wakes.
        /// </summary>
        private GameObject Place(string name, bool prefab) {
            var root = new GameObject(name);
            // The root stays inactive while it is built, so no component wakes on a half-built
            // piece.
            root.SetActive(false);
            root.transform.position = Places[name];
            // Fireplace.Awake reads this view's ZDO through IsOwner, so the view is added before
            // the fire.
            root.AddComponent<ZNetView>();
            if (name == "lantern") root.AddComponent<Ship>();
            // The lamp gets a warm white light and every other piece an orange one. Report prints
            // this colour as hex.
            Child(root, "light").AddComponent<Light>().color = name == "lamp" ? new Color(1f, 0.9f, 0.7f) : new Color(1f, 0.55f, 0.2f);
            if (name.EndsWith("torch") || name == "campfire") {
                Fireplace fire = root.AddComponent<Fireplace>();
                fire.m_fuelItem = wood;
                // The campfire starts with no fuel, so it reports "out" until fuel is added. The
                // torches keep Fireplace's default start fuel of 3. Fireplace.Awake writes this
                // start fuel only when the ZDO has none yet.
                if (name == "campfire") fire.m_startFuel = 0f;
            }
            // Only the two torches get a flame renderer and sparks, which Report reads back.
            if (name.EndsWith("torch")) {
                var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "flame_tex" };
                // A 4x4 texture has 16 pixels, which matches the 16 repeated colours.
                texture.SetPixels32(Enumerable.Repeat(new Color32(230, 120, 40, 255), 16).ToArray());
                var flame = new Material(Shader.Find("Custom/Flame")) { name = "fire_torch" };
                flame.SetColor("_Color", new Color(1f, 0.6f, 0.25f));
                flame.SetColor("_EmissionColor", new Color(0.9f, 0.4f, 0.1f));
                flame.SetTexture("_MainTex", texture);
                Child(root, "flame").AddComponent<MeshRenderer>().sharedMaterials = new[] { flame };
                GameObject sparks = Child(root, "sparks");
                sparks.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Particles/Standard Unlit")) { name = "fire_sparks" } };
                var gradient = new Gradient();
                // The gradient runs from orange at 0 to yellow at 1. Report samples its middle.
                gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.4f, 0f), 0f), new GradientColorKey(new Color(1f, 0.9f, 0.2f), 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.5f, 1f) });
                ParticleSystem particles = sparks.AddComponent<ParticleSystem>();
                ParticleSystem.MainModule main = particles.main;
                main.startColor = new ParticleSystem.MinMaxGradient(gradient);
                particles.Emit(8);
            }
            // Localization.Localize swaps the token for the entries set in the constructor. For
            // example, "$piece_lamp" becomes "Lamp".
            root.AddComponent<Piece>().m_name = "$" + Names[name];
            // Prefabs stay inactive. A live piece wakes here, with all its components in place.
            root.SetActive(!prefab);
            return root;
        }

        private static GameObject Child(GameObject root, string name) {
            var child = new GameObject(name);
            child.transform.SetParent(root.transform);
            // Each child sits at its piece's position.
            child.transform.position = root.transform.position;
            return child;
        }

        /// <summary>
        /// One frame with these keys and buttons held and the sticks where they are.
        /// </summary>
        internal void Frame(IEnumerable<string> held = null, Vector2 left = default(Vector2), Vector2 right = default(Vector2)) {
            var names = held != null ? held.ToList() : new List<string>();
            var keys = new List<KeyCode>();
            KeyCode key;
            // Only names that parse as a KeyCode reach Input.Hold.
            foreach (string name in names) if (IsKey(name, out key)) keys.Add(key);
            Input.Hold(keys);
            // Only names with a ZInput label count as buttons. ZInput.Hold marks a button as down
            // only when it was not held in the previous call, so a button held over many frames is
            // down in the first of them only.
            ZInput.Hold(names.Where(n => ZInput.instance.m_labels.ContainsKey(n)), left.x, left.y, right.x, right.y);
            Engine.Frame(Step);
        }

        private void Frames(float seconds, IEnumerable<string> held = null, Vector2 left = default(Vector2), Vector2 right = default(Vector2)) {
            // At least one frame runs, even for a tiny or negative time. For example, 0.005 s
            // rounds to 0 frames and still gives 1.
            for (int i = Math.Max(1, (int)Math.Round(seconds / Step)); i > 0; i--) Frame(held, left, right);
        }

        private static bool IsKey(string name, out KeyCode key) {
            // Enum.TryParse also accepts numbers and comma-joined lists, so a leading letter is
            // required and commas are refused. "G" passes and "42" fails. An empty part, as in
            // "G++Tab", fails TryParse before name[0] is read.
            return Enum.TryParse(name, out key) && char.IsLetter(name[0]) && !name.Contains(",");
        }

        private static bool IsName(string name) {
            KeyCode key;
            return IsKey(name, out key) || ZInput.instance.m_labels.ContainsKey(name);
        }

        /// <summary>
        /// Runs one command line; false, with nothing changed, when it can't be read.
        /// </summary>
        internal bool Run(string line) {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            float number;
            // n has one entry per word, with NaN where a word is not a number, so positions line
            // up with words. For example, "move 1 0 2" gives [NaN, 1, 0, 2]. The invariant culture
            // reads "1.5" the same in every locale.
            float[] n = words.Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : float.NaN).ToArray();
            bool ran = words.Length > 0 && Command(words, n);
            // What was held is let go, so the next press reads as down again.
            Input.Hold(new KeyCode[0]);
            ZInput.Hold(new string[0], 0f, 0f, 0f, 0f);
            return ran;
        }

        /// <summary>
        /// True when the line has exactly `count` numbers from word `from` on.
        /// </summary>
        private static bool Numbers(float[] n, int from, int count) {
            // Extra words make the length check fail. For example, "hold G 2" passes with from 2
            // and count 1, while "hold G 2 3" does not.
            return n.Length == from + count && n.Skip(from).All(v => !float.IsNaN(v));
        }

        private bool Command(string[] words, float[] n) {
            // rest rejoins the words with single spaces, so "look warded   torch" still matches
            // "warded torch".
            string rest = string.Join(" ", words.Skip(1));
            switch (words[0]) {
                case "look":
                    if (rest != "none" && !Pieces.ContainsKey(rest)) return false;
                    // Hud.UpdateCrosshair shows the hover text of whatever m_hovering holds.
                    Player.m_hovering = rest == "none" ? null : Pieces[rest];
                    Frame();
                    return true;
                case "hold":
                    if (!Numbers(n, 2, 1) || !words[1].Split('+').All(IsName)) return false;
                    Frames(n[2], words[1].Split('+'));
                    return true;
                case "stick":
                    if (!Numbers(n, 2, 3) || (words[1] != "left" && words[1] != "right")) return false;
                    var stick = new Vector2(n[2], n[3]);
                    // The stick that is not named stays centred for the whole hold.
                    Frames(n[4], null, words[1] == "left" ? stick : default(Vector2), words[1] == "right" ? stick : default(Vector2));
                    return true;
                case "click":
                case "drag":
                    int points = words[0] == "click" ? 1 : 2;
                    if (!Numbers(n, 1, points * 2)) return false;
                    Engine.Mouse(EventType.MouseDown, new Vector2(n[1], n[2]));
                    Frame();
                    if (points == 2) { Engine.Mouse(EventType.MouseDrag, new Vector2(n[3], n[4])); Frame(); }
                    // For a click, the mouse comes up at the press point, n[1] and n[2]. For a
                    // drag, it comes up at the second point, n[3] and n[4].
                    Engine.Mouse(EventType.MouseUp, new Vector2(n[points * 2 - 1], n[points * 2]));
                    Frame();
                    // The engine repaints after an event.
                    Frame();
                    return true;
                case "move":
                    if (!Numbers(n, 1, 3)) return false;
                    // The position is set outright. Otherwise only PlayerController moves the
                    // player, by the left stick.
                    Player.transform.position = new Vector3(n[1], n[2], n[3]);
                    Frame();
                    return true;
                case "hit":
                    if (!Numbers(n, 1, 1)) return false;
                    // Character.Damage subtracts the damage from m_health, and IsDead is true once
                    // health reaches 0.
                    Player.Damage(new HitData { m_damage = n[1] });
                    Frame();
                    return true;
                case "gamepad":
                    if (rest != "on" && rest != "off") return false;
                    ZInput.m_gamepadActive = rest == "on";
                    Frame();
                    return true;
                case "peer":
                    // Another player's copy of the plug-in saves a steady colour, owning the ZDO.
                    string piece = string.Join(" ", words.Skip(1).Take(words.Length - 2));
                    int rgb;
                    // Exactly six hex digits are required, with no prefix.
                    if (!Pieces.ContainsKey(piece) || words[words.Length - 1].Length != 6 ||
                        !int.TryParse(words[words.Length - 1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb)) return false;
                    ZDO zdo = Zdo(piece);
                    // The owner becomes peer 2, not ZNet.LocalPeer. ZNetView.IsOwner is then false
                    // here, so Fireplace.UpdateFireplace stops burning this piece's fuel.
                    zdo.m_owner = ZNet.LocalPeer + 1;
                    // The colour is split into its three bytes. For example, FF8800 gives 255, 136
                    // and 0.
                    zdo.Set(LightColour.SaveKey, LightColour.Pack((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
                    zdo.Set("LightUpYourWorld.Effect", 0);
                    Frame();
                    return true;
                case "unload":
                    if (words.Length != 1) return false;
                    // Destroying the loader object takes the plug-in component with it.
                    UnityEngine.Object.Destroy(Loader);
                    Frame();
                    return true;
                case "wait":
                    if (!Numbers(n, 1, 1)) return false;
                    Frames(n[1]);
                    return true;
                default:
                    // A single word of names joined by + is pressed for one frame.
                    if (words.Length != 1 || !words[0].Split('+').All(IsName)) return false;
                    Frame(words[0].Split('+'));
                    return true;
            }
        }

        /// <summary>
        /// What the player sees: the crosshair, the last message, the cursor, position and hotbar
        /// slot, the menu while open, and each piece's light, flame and fire.
        /// </summary>
        internal string Report() {
            var text = new StringBuilder();
            Vector3 at = Player.transform.position;
            // Line breaks are replaced so each field of the report stays on one line.
            text.AppendLine("crosshair: " + Hud.m_hoverText.Replace("\n", " | "));
            text.AppendLine("message: " + Player.m_lastMessage);
            text.AppendLine("cursor: " + Cursor.lockState + (Cursor.visible ? ", shown" : ", hidden") + "; position " +
                string.Join(" ", new[] { at.x, at.y, at.z }.Select(v => v.ToString("0.00", CultureInfo.InvariantCulture))) + "; hotbar slot " + (Hotbar.m_selected + 1));
            text.AppendLine(GUI.Drawn.Count > 0 ? "menu:" : "menu: closed");
            // Every drawn GUI entry except textures is listed.
            foreach (GUIDraw draw in GUI.Drawn.Where(d => d.Kind != "texture"))
                text.AppendLine("  " + draw.Kind + " \"" + draw.Text.Replace("\n", " | ") + "\"" + (draw.Enabled ? "" : " (disabled)") + " " + draw.Screen);
            foreach (KeyValuePair<string, GameObject> piece in Pieces) {
                // The first Light among the children is taken, including inactive ones.
                text.Append(piece.Key + ": light " + Hex(piece.Value.transform.GetComponentInChildren<Light>(true).color));
                var block = new MaterialPropertyBlock();
                foreach (MeshRenderer renderer in piece.Value.transform.GetComponentsInChildren<MeshRenderer>(true)) {
                    // A colour or texture set on the property block overrides the shared
                    // material's. Otherwise the material's own value is read.
                    renderer.GetPropertyBlock(block, 0);
                    Material material = renderer.sharedMaterials[0];
                    foreach (string key in new[] { "_Color", "_EmissionColor" })
                        text.Append(", flame " + key + " " + Hex(block.HasColor(key) ? block.GetColor(key) : material.GetColor(key)));
                    text.Append(", texture " + (block.HasTexture("_MainTex") ? block.GetTexture("_MainTex") : material.GetTexture("_MainTex")).name);
                }
                foreach (ParticleSystem particles in piece.Value.transform.GetComponentsInChildren<ParticleSystem>(true))
                    text.Append(", particles " + Hex(particles.main.startColor.Evaluate(0.5f, 0.5f)));
                Fireplace fire = piece.Value.GetComponent<Fireplace>();
                if (fire) text.Append(", fuel " + Fuel(piece.Key).ToString("0.00", CultureInfo.InvariantCulture) + (fire.IsBurning() ? ", burning" : ", out"));
                text.AppendLine();
            }
            // TrimEnd drops the final line break.
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// This ZDO is where peer writes the colour and where Fuel and Fireplace read the fuel.
        /// </summary>
        internal ZDO Zdo(string piece) { return Pieces[piece].GetComponent<ZNetView>().GetZDO(); }

        internal float Fuel(string piece) { return Zdo(piece).GetFloat(ZDOVars.s_fuel, 0f); }

        internal static string Hex(Color colour) {
            // The conversion to Color32 scales each channel from 0..1 to 0..255, and alpha is not
            // printed. For example, white gives #FFFFFF.
            Color32 c = colour;
            return "#" + c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }
}

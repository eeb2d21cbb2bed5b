/*
 * Lets the local player recolour a placed light they are aiming at, through an on-screen colour
 * wheel driven by mouse, keyboard or gamepad. Update opens the menu on the configured key, then
 * each frame reads input into the shared hue, saturation and brightness fields. Preview packs
 * those fields into the current ColourSession and pushes both channels to the target WorldLight.
 * Apply or RestoreDefault commit through the target, and Close ends the preview and restores the
 * cursor state that Open saved. OnGUI draws the wheel and a favourites panel from the same fields,
 * while LateUpdate ticks every light source and keeps the cursor free.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LightUpYourWorld {
    /// <summary>
    /// The high execution order makes this component's Update and LateUpdate run after scripts with
    /// lower order, so the cursor settings from KeepCursor in LateUpdate land after theirs in the
    /// same frame.
    /// </summary>
    [BepInPlugin(PluginId, "LightUpYourWorld", "0.1.15")]
    [DefaultExecutionOrder(10000)]
    public sealed class LightUpYourWorldPlugin : BaseUnityPlugin {
        /// <summary>
        /// Serves as both the BepInEx GUID and the Harmony id, so UnpatchSelf in OnDestroy removes
        /// only patches registered under this id.
        /// </summary>
        internal const string PluginId = "valheim.lightupyourworld";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; static helpers such as Warn check it before use,
        /// so they do nothing once the plugin is gone.
        /// </summary>
        internal static LightUpYourWorldPlugin Instance;
        private Harmony harmony;
        private ConfigEntry<KeyCode> openKey;
        private WorldLight target;
        /// <summary>
        /// captured is true only between Open and Close, while previousLock, previousVisible and
        /// previousRequested hold the cursor state that Close must put back.
        /// </summary>
        private bool visible, captured, previousVisible, previousRequested, wheelDragging;
        private CursorLockMode previousLock;
        /// <summary>
        /// hue, saturation and brightness are the wheel's HSV values in 0..1; acceptAfter ignores
        /// input for 0.3 s after Open, and blockUntil extends BlocksGameplay for 0.15 s after
        /// Close.
        /// </summary>
        private float hue, saturation, brightness, acceptAfter, blockUntil;
        private string targetName, message = "";
        private Texture2D wheel;
        private GUIStyle title, heading, body, button, centered, small;
        /// <summary>
        /// Holds one ColourSession per channel (Light and Source); the session property always
        /// returns the selected one.
        /// </summary>
        private readonly ColourChannels channels = new ColourChannels();
        /// <summary>
        /// Resolved once by reflection; if the method is not found it stays null and CanTakeInput
        /// returns false, so the menu can never be opened by key.
        /// </summary>
        private static readonly MethodInfo TakeInputMethod = AccessTools.Method(typeof(Player), "TakeInput");
        private bool favouritesMode;
        /// <summary>
        /// favouriteSlot is the highlighted slot, favouriteDirection the last left-stick direction
        /// code, and favouriteRepeat the time when a held stick may step again.
        /// </summary>
        private int favouriteSlot;
        private int favouriteDirection;
        private float favouriteRepeat;
        /// <summary>
        /// Cache for HoverPrompt, keyed on input device and open key; nextPromptBindings limits how
        /// often gamepad bindings are looked up.
        /// </summary>
        private string cachedPrompt;
        private bool promptController;
        private KeyCode promptKey;
        private float nextPromptBindings;
        internal static void Warn(string text) {
            if (Instance) Instance.Logger.LogWarning(text);
        }
        private ColourSession session => channels.Current;
        private bool controller => ZInput.IsGamepadActive();
        internal bool IsOpen => visible;
        /// <summary>
        /// Stays true for a short window after Close, so callers that check it keep ignoring input
        /// in the moment the menu shut.
        /// </summary>
        internal bool BlocksGameplay => visible || Time.unscaledTime < blockUntil;
        private bool flameChannel => channels.SourceSelected;
        /// <summary>
        /// Saved colour and effect of the selected channel; 0 means no override, which is what
        /// RestoreDefault commits and what the status line reports as the original colour.
        /// </summary>
        private int ChannelSaved => flameChannel ? target.SavedFlame : target.Saved;
        private int ChannelEffect => flameChannel ? target.SavedFlameEffect : target.SavedEffect;
        private string ChannelName => flameChannel ? "Source" : "Light";
        internal string HoverPrompt {
            get {
                bool gamepad = controller;
                // A keyboard prompt is reused until the device or the key changes; a gamepad
                // prompt is also rebuilt once per second so that changed button bindings show up.
                if (cachedPrompt != null && gamepad == promptController && promptKey == openKey.Value &&
                    (!gamepad || Time.unscaledTime < nextPromptBindings)) return cachedPrompt;
                promptController = gamepad;
                promptKey = openKey.Value;
                nextPromptBindings = Time.unscaledTime + 1f;
                if (!gamepad) return cachedPrompt = "[<color=yellow><b>" + openKey.Value.ToString() + "</b></color>] Change light colour";
                // With no ZInput instance the binding string is empty, and NativeBinding then
                // falls back to "LB" or "Interact".
                string bumper = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("JoyLBumper", true) : "";
                string interact = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("JoyUse", true) : "";
                return cachedPrompt = NativeBinding(bumper, "LB") + " + " + NativeBinding(interact, "Interact") + " Change light colour";
            }
        }
        /// <summary>
        /// A binding that already holds a sprite tag is returned unchanged; otherwise it is
        /// localized and wrapped in yellow bold brackets, e.g. "Interact" becomes
        /// "[&lt;color=yellow&gt;&lt;b&gt;…&lt;/b&gt;&lt;/color&gt;]" around the localized text.
        /// </summary>
        private static string NativeBinding(string binding, string fallback) {
            if (string.IsNullOrEmpty(binding)) binding = fallback;
            if (binding.Contains("<sprite=")) return binding;
            return "[<color=yellow><b>" + Localize(binding) + "</b></color>]";
        }
        /// <summary>
        /// Invokes Player's TakeInput through reflection; a null player or a missing method gives
        /// false.
        /// </summary>
        internal static bool CanTakeInput(Player player) {
            return player && TakeInputMethod != null && (bool)TakeInputMethod.Invoke(player, null);
        }
        /// <summary>
        /// Finds the game's Localization type and its instance by name on every call; if any piece
        /// is missing, or any step throws, the key comes back unchanged.
        /// </summary>
        internal static string Localize(string key) {
            try {
                var localization = AccessTools.TypeByName("Localization");
                var instanceProperty = localization != null ? localization.GetProperty("instance",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
                var instance = instanceProperty != null ? instanceProperty.GetValue(null, null) : null;
                var localize = localization != null ? localization.GetMethod("Localize", new[] { typeof(string) }) : null;
                return instance != null && localize != null ? (string)localize.Invoke(instance, new object[] { key }) : key;
            } catch { return key; }
        }
        private void Awake() {
            Instance = this;
            // Default key is G; the description text is what appears in the BepInEx config file.
            openKey = Config.Bind("Controls", "OpenColourMenu", KeyCode.G,
                "Look at a placed torch, lamp or campfire and press this key. Controller: hold LB and press your normal Interact button.");
            harmony = new Harmony(PluginId);
            // Applies every Harmony patch class found in this assembly.
            harmony.PatchAll(typeof(LightUpYourWorldPlugin).Assembly);
            CreateWheel();
            Logger.LogInfo("LightUpYourWorld 0.1.15 loaded. G / LB+Interact changes a placed light. No Dye Your Gear dependency.");
        }
        /// <summary>
        /// Close runs first, so the preview ends and the cursor is restored before sources are
        /// restored for unload and the patches are removed.
        /// </summary>
        private void OnDestroy() {
            Close();
            foreach (var source in WorldLight.Sources) if (source) source.RestoreForUnload();
            if (harmony != null) harmony.UnpatchSelf();
            if (wheel) Destroy(wheel);
            Instance = null;
        }
        /// <summary>
        /// Closing on disable keeps the cursor from staying captured while the component is
        /// inactive.
        /// </summary>
        private void OnDisable() { Close(); }
        /// <summary>
        /// When closed, only watches for the open key. When open, it first checks the close
        /// conditions, then handles back, favourites, channel, effect, colour, brightness, apply
        /// and reset input in that order.
        /// </summary>
        private void Update() {
            var local = Player.m_localPlayer;
            if (!visible) {
                // Opening needs a live local player, the key press, no recent close, a player that
                // can take input, and no build mode. A null result from Find is ignored by Open.
                if (local && Input.GetKeyDown(openKey.Value) && !BlocksGameplay && CanTakeInput(local) && !local.InPlaceMode())
                    Open(WorldLight.Find(local.GetHoverObject()));
                return;
            }
            // Closes when the light is gone or not ready, when the player is dead, teleporting or
            // more than 8 m away, when another game window has focus, or when Escape or the menu
            // button is pressed.
            if (!local || !target || !target.Ready || local.IsDead() || local.IsTeleporting() ||
                Vector3.Distance(local.transform.position, target.transform.position) > 8f || Menu.IsVisible() ||
                InventoryGui.IsVisible() || TextInput.IsVisible() || Console.IsVisible() ||
                (Chat.instance && Chat.instance.HasFocus()) || Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyMenu")) {
                Close(); return;
            }
            // When Refresh reports a change in the saved values, the new state is shown at once,
            // but the wheel is reloaded only when there are no unsaved edits, so a local preview
            // is not overwritten.
            if (channels.Refresh(target.Saved, target.SavedEffect, target.SavedFlame, target.SavedFlameEffect)) {
                target.PreviewChannels(channels);
                if (!session.Dirty) LoadWheel();
            }
            // The 0.3 s gate stops the press that opened the menu from also acting inside it.
            if (Time.unscaledTime < acceptAfter) return;
            // B backs out one level at a time: from favourites to the wheel, then from an unsaved
            // preview to the saved colour, then out of the menu.
            if (ZInput.GetButtonDown("JoyButtonB")) {
                ZInput.ResetButtonStatus("JoyButtonB");
                if (favouritesMode) favouritesMode = false;
                else if (session.Dirty) CancelPreview();
                else Close();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Tab)) favouritesMode = !favouritesMode;
            // The first Y press enters favourites and a second Y press saves into the highlighted
            // slot.
            if (ZInput.GetButtonDown("JoyButtonY")) {
                ZInput.ResetButtonStatus("JoyButtonY");
                if (favouritesMode) SaveFavourite(); else favouritesMode = true;
            }
            if (Input.GetKeyDown(KeyCode.F)) SaveFavourite();
            // In favourites mode, directional input moves the slot instead of the colour, and the
            // wheel controls below are skipped.
            if (favouritesMode) { UpdateFavourites(); ConsumeDirections(); return; }
            // RequestedSource picks the channel from the current one plus the left, right and C
            // presses; SwitchChannel does nothing when the result is unchanged.
            SwitchChannel(ColourChannels.RequestedSource(flameChannel,
                ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyHotbarLeft"),
                ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyHotbarRight"),
                Input.GetKeyDown(KeyCode.C)));
            if (Input.GetKeyDown(KeyCode.E) || ZInput.GetButtonDown("JoyRStick")) { CycleEffect(); ZInput.ResetButtonStatus("JoyRStick"); }
            float joyX = ZInput.GetJoyRightStickX(), joyY = ZInput.GetJoyRightStickY();
            // Arrow keys override the stick with full deflection; up is -1 because the cursor's y
            // axis points down the screen.
            if (Input.GetKey(KeyCode.LeftArrow)) joyX = -1f;
            if (Input.GetKey(KeyCode.RightArrow)) joyX = 1f;
            if (Input.GetKey(KeyCode.UpArrow)) joyY = -1f;
            if (Input.GetKey(KeyCode.DownArrow)) joyY = 1f;
            // 0.25 is the stick dead zone.
            if (Mathf.Abs(joyX) > 0.25f || Mathf.Abs(joyY) > 0.25f) {
                // The cursor is hue and saturation as a point in the unit disc, using the same
                // mapping DrawMenu uses for the marker. Each frame adds stick × min(dt, 0.05) ×
                // 0.9, so at 60 fps full deflection moves it about 0.015; the point is clamped to
                // the disc and converted back to polar form.
                var cursor = new Vector2(Mathf.Cos(hue * Mathf.PI * 2f), -Mathf.Sin(hue * Mathf.PI * 2f)) * saturation;
                cursor += new Vector2(joyX, joyY) * Mathf.Min(Time.unscaledDeltaTime, 0.05f) * 0.9f;
                if (cursor.sqrMagnitude > 1f) cursor.Normalize();
                saturation = cursor.magnitude;
                // Near the centre the angle is undefined, so the previous hue is kept.
                if (saturation > 0.001f) hue = Mathf.Repeat(Mathf.Atan2(-cursor.y, cursor.x) / (Mathf.PI * 2f), 1f);
                Preview();
            }
            // The bumpers and +/- step brightness by 0.05, clamped to 0..1.
            if (ZInput.GetButtonDown("JoyLBumper") || Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) { brightness = Mathf.Clamp01(brightness - 0.05f); Preview(); }
            if (ZInput.GetButtonDown("JoyRBumper") || Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus)) { brightness = Mathf.Clamp01(brightness + 0.05f); Preview(); }
            // Clears the Interact state as well as A, since Interact is the gamepad's open button.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || ZInput.GetButtonDown("JoyButtonA")) { Apply(); ZInput.ResetButtonStatus("JoyButtonA"); ZInput.ResetButtonStatus("JoyUse"); }
            if (Input.GetKeyDown(KeyCode.Delete) || ZInput.GetButtonDown("JoyButtonX")) { RestoreDefault(); ZInput.ResetButtonStatus("JoyButtonX"); }
            ConsumeDirections();
        }
        /// <summary>
        /// Clears the D-pad and hotbar button states after the menu has read them, so later reads
        /// in the same frame see no press.
        /// </summary>
        private static void ConsumeDirections() {
            string[] buttons = { "JoyDPadLeft", "JoyDPadRight", "JoyDPadUp", "JoyDPadDown", "JoyHotbarLeft", "JoyHotbarRight", "JoyHotbarUse" };
            foreach (string binding in buttons) ZInput.ResetButtonStatus(binding);
        }
        /// <summary>
        /// Direction codes are ±1 for horizontal and ±2 for vertical, which matches the two-column
        /// grid in DrawFavourites: from slot 3, up (-2) reaches slot 1.
        /// </summary>
        private void UpdateFavourites() {
            float x = ZInput.GetJoyLeftStickX(), y = ZInput.GetJoyLeftStickY();
            // The stick counts only past 0.5 on its dominant axis.
            int direction = Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)) > 0.5f
                ? (Mathf.Abs(x) > Mathf.Abs(y) ? (x < 0f ? -1 : 1) : (y < 0f ? -2 : 2)) : 0;
            int move = 0;
            if (Input.GetKeyDown(KeyCode.LeftArrow) || ZInput.GetButtonDown("JoyDPadLeft")) move = -1;
            else if (Input.GetKeyDown(KeyCode.RightArrow) || ZInput.GetButtonDown("JoyDPadRight")) move = 1;
            else if (Input.GetKeyDown(KeyCode.UpArrow) || ZInput.GetButtonDown("JoyDPadUp")) move = -2;
            else if (Input.GetKeyDown(KeyCode.DownArrow) || ZInput.GetButtonDown("JoyDPadDown")) move = 2;
            // Adding Slots before the modulo keeps the index in range when moving back from slot
            // 0, e.g. (0 - 2 + 10) % 10 = 8.
            if (move != 0) favouriteSlot = (favouriteSlot + move + LightFavourites.Slots) % LightFavourites.Slots;
            else if (direction != 0 && (direction != favouriteDirection || Time.unscaledTime >= favouriteRepeat)) {
                favouriteSlot = (favouriteSlot + direction + LightFavourites.Slots) % LightFavourites.Slots;
                favouriteRepeat = Time.unscaledTime + (direction != favouriteDirection ? 0.4f : 0.18f);
            }
            // Storing 0 on release means the next push counts as a new direction and steps
            // immediately.
            favouriteDirection = direction;
            if (ZInput.GetButtonDown("JoyButtonA") || Input.GetKeyDown(KeyCode.Return)) { PreviewFavourite(); ZInput.ResetButtonStatus("JoyButtonA"); ZInput.ResetButtonStatus("JoyUse"); }
            if (ZInput.GetButtonDown("JoyButtonX") || Input.GetKeyDown(KeyCode.Delete)) { RemoveFavourite(); ZInput.ResetButtonStatus("JoyButtonX"); }
        }
        /// <summary>
        /// Loads the slot into the wheel and previews it without committing it; an empty slot only
        /// sets a message.
        /// </summary>
        private void PreviewFavourite() {
            if (!LightFavourites.TryGet(Player.m_localPlayer, favouriteSlot, out Color favourite)) {
                message = "Empty slot. Save your current colour first."; return;
            }
            Color.RGBToHSV(favourite, out hue, out saturation, out brightness);
            Preview(); favouritesMode = false; message = "Favourite " + (favouriteSlot + 1) + " previewed. Apply to save on this light.";
        }
        /// <summary>
        /// Stores the wheel's current colour, whether previewed or applied, into the highlighted
        /// slot.
        /// </summary>
        private void SaveFavourite() {
            LightFavourites.Set(Player.m_localPlayer, favouriteSlot, Color.HSVToRGB(hue, saturation, brightness));
            message = "Colour saved in favourite " + (favouriteSlot + 1) + ".";
        }
        private void RemoveFavourite() {
            LightFavourites.Remove(Player.m_localPlayer, favouriteSlot);
            message = "Favourite " + (favouriteSlot + 1) + " cleared. Light colour unchanged.";
        }
        /// <summary>
        /// Every registered source is ticked each frame, even while the menu is closed.
        /// </summary>
        private void LateUpdate() { foreach (var source in WorldLight.Sources) if (source) source.Tick(); KeepCursor(); }
        /// <summary>
        /// Refuses when already open, when the source is null, or when CanEdit fails. It seeds both
        /// channel sessions from the light's saved values, records the cursor state for Close, and
        /// clears the buttons that may have opened the menu.
        /// </summary>
        internal void Open(WorldLight source) {
            if (visible || !source) return;
            if (!source.CanEdit(Player.m_localPlayer, true)) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You cannot change this light here."); return; }
            target = source;
            target.RefreshLights();
            targetName = source.DisplayName;
            channels.Open(source.Saved, source.SavedEffect, source.SavedFlame, source.SavedFlameEffect);
            LoadWheel();
            message = "";
            favouritesMode = false;
            favouriteSlot = LightFavourites.FirstEmpty(Player.m_localPlayer);
            favouriteDirection = 0;
            visible = true; wheelDragging = false; acceptAfter = Time.unscaledTime + 0.3f;
            previousLock = Cursor.lockState; previousVisible = Cursor.visible; previousRequested = ZCursor.IsRequested; captured = true;
            ZInput.ResetButtonStatus("JoyUse"); ZInput.ResetButtonStatus("JoyButtonA"); ZInput.ResetButtonStatus("JoyButtonX");
            KeepCursor();
        }
        /// <summary>
        /// Source can be chosen only when the light has a flame. Dropping the drag and GUI hot
        /// control stops an active wheel or slider drag from carrying into the other channel, and
        /// LoadWheel then shows that channel's colour.
        /// </summary>
        private void SwitchChannel(bool flame) {
            if (flame == flameChannel) return;
            if (flame && !target.HasFlame) { message = "No editable visible effect has loaded on this light yet."; return; }
            wheelDragging = false; GUIUtility.hotControl = 0; channels.Select(flame);
            channels.Refresh(target.Saved, target.SavedEffect, target.SavedFlame, target.SavedFlameEffect);
            target.PreviewChannels(channels); LoadWheel();
            message = flame ? "Editing the visible source. Light has its own colour."
                            : "Editing surrounding light. Source has its own colour.";
        }
        /// <summary>
        /// Selected 0 means no override, so the wheel starts from the channel's original colour.
        /// Brightness is clamped because an original colour above 1 gives V above 1, e.g. (2, 1, 0)
        /// gives V = 2, which becomes 1.
        /// </summary>
        private void LoadWheel() {
            Color.RGBToHSV(session.Selected == 0 ? (flameChannel ? target.OriginalFlameColour : target.OriginalColour) : WorldLight.Unpack(session.Selected), out hue, out saturation, out brightness); brightness = Mathf.Clamp01(brightness);
        }
        /// <summary>
        /// Packs the HSV colour into an int, stores it as the session's unsaved preview, and shows
        /// both channels on the light.
        /// </summary>
        private void Preview() { int packed = WorldLight.Pack(Color.HSVToRGB(hue, saturation, brightness)); session.Preview(packed); target.PreviewChannels(channels); message = ""; }
        /// <summary>
        /// Effects cycle 0 → 1 → 2 → 0. The message is set after Preview because Preview clears it.
        /// </summary>
        private void CycleEffect() { session.PreviewEffect((session.SelectedEffect + 1) % 3); Preview(); message = LightAnimation.Name(session.SelectedEffect) + " previewed. Apply to save."; }
        /// <summary>
        /// Acts only on unsaved changes and commits to the selected channel; if the commit fails
        /// the session stays dirty so the user can retry.
        /// </summary>
        private void Apply() {
            if (!session.Dirty) return;
            if (!target || !(flameChannel ? target.CommitFlame(session.Selected, session.SelectedEffect) : target.Commit(session.Selected, session.SelectedEffect))) {
                message = "Could not save. Check distance and ward access."; return;
            }
            session.Applied(); target.PreviewChannels(channels);
            message = ChannelName + " colour applied and saved.";
        }
        /// <summary>
        /// Commits 0 for both colour and effect, meaning no override, then reopens the session
        /// clean at those values.
        /// </summary>
        private void RestoreDefault() {
            if (!target || !(flameChannel ? target.CommitFlame(0, 0) : target.Commit(0, 0))) {
                message = "Could not reset. Check distance and ward access."; return;
            }
            wheelDragging = false; GUIUtility.hotControl = 0; session.Open(0, 0); target.PreviewChannels(channels); LoadWheel();
            message = "Original " + ChannelName + " colours restored. No colour override.";
        }
        /// <summary>
        /// Reverts only the selected channel to its saved values; a preview on the other channel
        /// stays.
        /// </summary>
        private void CancelPreview() {
            if (!target) { Close(); return; }
            session.Cancel(ChannelSaved, ChannelEffect); target.PreviewChannels(channels); LoadWheel();
            message = ChannelName + " preview discarded.";
        }
        /// <summary>
        /// Safe to call repeatedly: the cursor is restored only if it was captured, and the block
        /// window starts only if the menu was visible.
        /// </summary>
        internal void Close() {
            bool wasVisible = visible; visible = false; wheelDragging = false; favouritesMode = false;
            if (target) target.EndPreview();
            target = null;
            if (captured) {
                if (previousRequested) ZCursor.Show(); else ZCursor.Hide();
                ZCursor.LockState = previousLock; Cursor.lockState = previousLock; Cursor.visible = previousVisible; captured = false;
            }
            if (wasVisible) blockUntil = Time.unscaledTime + 0.15f;
        }
        /// <summary>
        /// Called from Open and every LateUpdate while open; the OS cursor is hidden while a
        /// gamepad is active.
        /// </summary>
        internal void KeepCursor() {
            if (!visible) return;
            ZCursor.Show();
            ZCursor.LockState = CursorLockMode.None;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = !controller;
        }
        /// <summary>
        /// Styles are built lazily on the first OnGUI call because GUI.skin can only be used inside
        /// OnGUI.
        /// </summary>
        private void Styles() {
            if (title != null) return;
            title = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            heading = new GUIStyle(GUI.skin.label) { fontSize = 25, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            body = new GUIStyle(GUI.skin.label) { fontSize = 21, wordWrap = true };
            button = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold, wordWrap = true };
            centered = new GUIStyle(body) { alignment = TextAnchor.MiddleCenter };
            small = new GUIStyle(body) { fontSize = 18 };
            foreach (GUIStyle style in new[] { title, heading, body, centered, small }) style.normal.textColor = Color.white;
        }
        /// <summary>
        /// Draws on a virtual canvas scaled by MenuLayout.Scale; dividing the screen size by the
        /// scale gives the logical size that the 930 px menu panel (right edge) and the favourites
        /// panel (left edge) are centred in.
        /// </summary>
        private void OnGUI() {
            if (!visible) return;
            Styles();
            float scale = MenuLayout.Scale(Screen.width, Screen.height);
            Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
            float screenWidth = Screen.width / scale, screenHeight = Screen.height / scale;
            var menuPanel = new Rect(screenWidth - 600f, (screenHeight - 930f) / 2f, 580f, 930f);
            GUI.color = new Color(0.065f, 0.080f, 0.10f, 0.98f); GUI.DrawTexture(menuPanel, Texture2D.whiteTexture);
            GUI.color = Color.white; GUI.BeginGroup(menuPanel);
            DrawMenu();
            GUI.EndGroup();
            var favouritePanel = new Rect(20f, (screenHeight - 750f) / 2f, 280f, 750f);
            GUI.color = new Color(0.065f, 0.080f, 0.10f, 0.98f); GUI.DrawTexture(favouritePanel, Texture2D.whiteTexture);
            GUI.color = Color.white; GUI.BeginGroup(favouritePanel);
            DrawFavourites();
            GUI.EndGroup();
            GUI.color = oldColor; GUI.matrix = oldMatrix;
        }
        /// <summary>
        /// Coordinates are relative to the menu panel's group. The selected channel button is
        /// tinted, a * marks a channel with unsaved edits, and the Source button is disabled when
        /// the light has no flame.
        /// </summary>
        private void DrawMenu() {
            float x = 20f, y = 12f;
            GUI.Label(new Rect(x, y, 540f, 50f), "LightUpYourWorld", title); y = 62f;
            GUI.Label(new Rect(x + 5f, y, 530f, 34f), targetName, heading);
            Color oldBackground = GUI.backgroundColor;
            GUI.backgroundColor = !flameChannel ? new Color(1f, 0.75f, 0.30f) : oldBackground;
            if (GUI.Button(new Rect(x + 10f, 101f, 250f, 40f), (!flameChannel ? "✓ " : "") + "Light · surroundings" + (channels.Light.Dirty ? " *" : ""), button)) SwitchChannel(false);
            bool oldEnabled = GUI.enabled; GUI.enabled = target.HasFlame;
            GUI.backgroundColor = flameChannel ? new Color(1f, 0.75f, 0.30f) : oldBackground;
            if (GUI.Button(new Rect(300f, 101f, 250f, 40f), (flameChannel ? "✓ " : "") + "Source · appearance" + (channels.Source.Dirty ? " *" : ""), button)) SwitchChannel(true);
            GUI.backgroundColor = oldBackground; GUI.enabled = oldEnabled;
            Rect wheelRect = new Rect(90f, 147f, 390f, 390f);
            GUI.DrawTexture(wheelRect, wheel, ScaleMode.StretchToFill, true);
            Event e = Event.current;
            // A left click inside the wheel starts a drag that keeps following the mouse even
            // outside the wheel, since SetFromMouse clamps saturation to 1.
            if (e.type == EventType.MouseDown && e.button == 0 && wheelRect.Contains(e.mousePosition)) { wheelDragging = true; SetFromMouse(e.mousePosition, wheelRect); e.Use(); }
            else if (e.type == EventType.MouseDrag && wheelDragging) { SetFromMouse(e.mousePosition, wheelRect); e.Use(); }
            else if (e.type == EventType.MouseUp && wheelDragging) { wheelDragging = false; e.Use(); }
            // The inverse of SetFromMouse: hue 0.25 at saturation 1 puts the marker at the top
            // edge of the wheel.
            Vector2 cursor = wheelRect.center + new Vector2(Mathf.Cos(hue * Mathf.PI * 2f), -Mathf.Sin(hue * Mathf.PI * 2f)) * (saturation * wheelRect.width / 2f);
            GUI.color = Color.black; GUI.DrawTexture(new Rect(cursor.x - 7f, cursor.y - 7f, 14f, 14f), Texture2D.whiteTexture);
            GUI.color = Color.white; GUI.DrawTexture(new Rect(cursor.x - 4f, cursor.y - 4f, 8f, 8f), Texture2D.whiteTexture);
            GUI.Label(new Rect(30f, 550f, 160f, 32f), "Brightness " + Mathf.RoundToInt(brightness * 100f) + "%", body);
            float newBrightness = GUI.HorizontalSlider(new Rect(200f, 560f, 345f, 25f), brightness, 0f, 1f);
            // The threshold stops Preview from running on every GUI event when the slider has not
            // moved.
            if (Mathf.Abs(newBrightness - brightness) > 0.0001f) { brightness = newBrightness; Preview(); }
            string status = session.Dirty ? "Unsaved " + ChannelName + " preview" : session.Saved != 0 ? ChannelName + " colour applied" : "Original " + ChannelName + " colour";
            GUI.Label(new Rect(30f, 588f, 520f, 32f), status, centered);
            GUI.color = Color.HSVToRGB(hue, saturation, brightness); GUI.DrawTexture(new Rect(30f, 631f, 100f, 38f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            if (GUI.Button(new Rect(145f, 628f, 405f, 44f), "Effect: " + LightAnimation.Name(session.SelectedEffect), button)) CycleEffect();
            bool oldApplyEnabled = GUI.enabled;
            GUI.enabled = session.Dirty;
            if (GUI.Button(new Rect(20f, 690f, 172f, 60f), (controller && !favouritesMode ? "A · Apply " : "Apply ") + ChannelName, button)) Apply();
            // Restore default is enabled only when there is a saved override or an unsaved
            // preview.
            GUI.enabled = target && (ChannelSaved != 0 || session.Dirty);
            if (GUI.Button(new Rect(204f, 690f, 172f, 60f), controller && !favouritesMode ? "X · Default" : "Restore default", button)) RestoreDefault();
            GUI.enabled = oldApplyEnabled;
            // The button cancels the current channel's preview, or closes the menu, which discards
            // any preview left on the other channel.
            string closeLabel = session.Dirty ? "Cancel " + ChannelName : channels.AnyDirty ? "Discard & close" : "Close";
            if (GUI.Button(new Rect(388f, 690f, 172f, 60f), (controller && !favouritesMode ? "B · " : "") + closeLabel, button)) {
                if (session.Dirty) CancelPreview(); else Close();
            }
            GUI.Label(new Rect(30f, 761f, 520f, 40f), message.Length > 0 ? message : (flameChannel
                ? "Colours the flame, wisp, liquid or glowing core."
                : "Colours nearby surfaces. Use Source for the visible centre."), small);
            GUI.Label(new Rect(30f, 801f, 520f, 112f), controller
                ? "Right stick: colour · LB/RB: brightness\nA: apply · X: default · B: cancel / close\nD-pad: left Light / right Source · Y: favourites\nRight stick press: change effect\n* Unsaved preview in that setting"
                : "Click / drag the wheel; slider: brightness\nArrow keys: colour · +/-: brightness\nEnter: apply · Delete: default · Esc: close\nC: Source / Light · E: effect\nTab: favourites · F: save · * Unsaved preview", small);
        }
        /// <summary>
        /// Slots sit in two columns, 125 px apart, with 64 px rows: slot 5 is column 1, row 2, at
        /// (145, 248). Clicking selects a slot and previews it only if it is filled.
        /// </summary>
        private void DrawFavourites() {
            GUI.Label(new Rect(10f, 20f, 260f, 45f), "Favourite colours", heading);
            GUI.Label(new Rect(15f, 76f, 250f, 55f), controller ? (favouritesMode ? "Choose a slot" : "Y · Open favourites") : "10 slots saved with your character", centered);
            for (int slot = 0; slot < LightFavourites.Slots; slot++) {
                Rect box = new Rect(20f + slot % 2 * 125f, 120f + slot / 2 * 64f, 115f, 56f);
                bool hasFavourite = LightFavourites.TryGet(Player.m_localPlayer, slot, out Color favourite);
                Color old = GUI.color; GUI.color = slot == favouriteSlot ? new Color(1f, .72f, .15f) : new Color(.4f, .43f, .46f);
                GUI.DrawTexture(box, Texture2D.whiteTexture);
                GUI.color = hasFavourite ? favourite : new Color(.1f, .12f, .14f);
                GUI.DrawTexture(new Rect(box.x + 4f, box.y + 4f, box.width - 8f, box.height - 8f), Texture2D.whiteTexture);
                GUI.color = old;
                if (GUI.Button(box, "", GUIStyle.none)) { favouriteSlot = slot; if (hasFavourite) PreviewFavourite(); }
                GUI.color = new Color(0, 0, 0, .80f); GUI.DrawTexture(new Rect(box.x + 4f, box.y + 24f, box.width - 8f, 28f), Texture2D.whiteTexture);
                GUI.color = old; GUI.Label(new Rect(box.x, box.y + 22f, box.width, 30f), (slot + 1) + (hasFavourite ? "" : " · Empty"), centered);
            }
            if (GUI.Button(new Rect(20f, 452f, 240f, 48f), controller && favouritesMode ? "Y · Save in slot " + (favouriteSlot + 1) : "Save in slot " + (favouriteSlot + 1), button)) SaveFavourite();
            // Clear is enabled only for a filled slot.
            bool oldClearEnabled = GUI.enabled; GUI.enabled = LightFavourites.TryGet(Player.m_localPlayer, favouriteSlot, out _);
            if (GUI.Button(new Rect(20f, 510f, 240f, 48f), controller && favouritesMode ? "X · Clear favourite" : "Clear favourite", button)) RemoveFavourite();
            GUI.enabled = oldClearEnabled;
            GUI.Label(new Rect(20f, 584f, 240f, 150f), controller ? "In favourites:\nLeft stick / D-pad: slot\nA: preview · Y: save\nX: clear · B: return\nThen A applies to the light." : "Click a saved slot to preview its colour. Apply saves it on the light.\n\nSelect any slot, then Save to store or replace it.", small);
        }
        /// <summary>
        /// Saturation is the distance from the centre over the radius, clamped to 1; y is negated
        /// so angles run counter-clockwise on screen. A point 195 px right of centre on the 390 px
        /// wheel gives saturation 1 and hue 0.
        /// </summary>
        private void SetFromMouse(Vector2 position, Rect rect) {
            Vector2 delta = position - rect.center;
            saturation = Mathf.Clamp01(delta.magnitude / (rect.width * 0.5f));
            if (delta.sqrMagnitude > 0.001f) hue = Mathf.Repeat(Mathf.Atan2(-delta.y, delta.x) / (Mathf.PI * 2f), 1f);
            Preview();
        }
        /// <summary>
        /// Builds a 400 × 400 hue/saturation disc at full value. Centre 199.5 makes the pixel grid
        /// symmetric, and pixels outside radius 1 are transparent. Texture rows run bottom-up, so
        /// atan2(y, x) here matches SetFromMouse's negated GUI y. Apply(false, true) uploads
        /// without mipmaps and drops the CPU-side pixel copy.
        /// </summary>
        private void CreateWheel() {
            wheel = new Texture2D(400, 400, TextureFormat.RGBA32, false) { name = "LightUpYourWorld_ColourWheel", wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[400 * 400];
            float centre = 199.5f;
            for (int yy = 0; yy < 400; yy++) for (int xx = 0; xx < 400; xx++) {
                float x = (xx - centre) / centre, y = (yy - centre) / centre, radius = Mathf.Sqrt(x * x + y * y);
                float radians = Mathf.Atan2(y, x), hue = Mathf.Repeat(radians / (Mathf.PI * 2f), 1f);
                pixels[yy * 400 + xx] = radius <= 1f ? (Color32)Color.HSVToRGB(hue, radius, 1f) : new Color32(0, 0, 0, 0);
            }
            wheel.SetPixels32(pixels); wheel.Apply(false, true);
        }
    }
}

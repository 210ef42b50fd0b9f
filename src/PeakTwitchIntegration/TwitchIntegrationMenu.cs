/*
 * An IMGUI settings window, opened from a Unity UI button passed to Initialize, that reads and
 * writes plugin settings. While open, the window hides that button and its label. Two static
 * fields track open windows across instances and feed ShouldBlockPauseMenuUpdate, so pause-menu
 * code can ignore the Escape press that closes the window. OnGUI lazily builds opaque styles and
 * draws the window. DrawWindow then shows either the Twitch connection and feature panels or the
 * developer tools. Edits go straight to Plugin setters, except the two text drafts, which apply
 * only on a button press. OnDisable and OnDestroy close the window so the shared count stays
 * balanced.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PeakTwitchIntegration;

internal sealed class TwitchIntegrationMenuController : MonoBehaviour
{
    private enum MenuTab
    {
        Integration,
        DeveloperTools
    }

    /// <summary>
    /// This value is XORed with the component's instance ID in OnGUI, so each controller gets its
    /// own GUI.Window ID.
    /// </summary>
    private const int WindowIdBase = 781245;

    /// <summary>
    /// Time.frameCount is never negative, so -1 means nothing is suppressed until Escape first
    /// closes a window.
    /// </summary>
    private static int _suppressPauseMenuThroughFrame = -1;
    /// <summary>
    /// This count is shared by all instances, changed only in SetWindowOpen, and clamped at zero.
    /// </summary>
    private static int _openWindowCount;
    private Button _openButton;
    private GameObject _openLabel;
    private bool _windowOpen;
    private bool _initialized;
    private Rect _windowRect;
    private Vector2 _scroll;
    /// <summary>
    /// The drafts hold typed text until CONNECT, NEW AUTHORIZATION or APPLY pushes them to Plugin.
    /// Initialize seeds them from current values.
    /// </summary>
    private string _clientIdDraft = string.Empty;
    private string _cannonCostDraft = string.Empty;
    private MenuTab _selectedTab;

    private Texture2D _windowBackground;
    private Texture2D _panelBackground;
    private GUIStyle _windowStyle;
    private GUIStyle _panelStyle;
    private GUIStyle _sectionHeaderStyle;

    /// <summary>
    /// This stays true while any window is open. It also stays true through the frame in which
    /// Escape closed one, even though the count has already dropped to zero.
    /// </summary>
    internal static bool ShouldBlockPauseMenuUpdate =>
        _openWindowCount > 0 || Time.frameCount <= _suppressPauseMenuThroughFrame;

    /// <summary>
    /// Initialize must run before the window can open, because it wires the button to ToggleWindow.
    /// _initialized gates removing that listener in OnDestroy.
    /// </summary>
    internal void Initialize(Button openButton, GameObject openLabel)
    {
        _openButton = openButton;
        _openLabel = openLabel;
        _openButton.onClick.AddListener(ToggleWindow);
        _clientIdDraft = Plugin.TwitchClientId;
        _cannonCostDraft = Plugin.CannonLaunchCost.ToString();
        _initialized = true;
    }

    private void ToggleWindow()
    {
        SetWindowOpen(!_windowOpen);
    }

    /// <summary>
    /// The early return means repeated closes never decrement the shared count twice. For example,
    /// after an open (count 1), a later X click, OnDisable and OnDestroy together bring it to 0
    /// only once.
    /// </summary>
    private void SetWindowOpen(bool open)
    {
        if (_windowOpen == open)
        {
            return;
        }

        _windowOpen = open;
        _openWindowCount = Mathf.Max(0, _openWindowCount + (open ? 1 : -1));
        if (_openButton != null)
        {
            _openButton.gameObject.SetActive(!open);
        }

        if (_openLabel != null)
        {
            _openLabel.SetActive(!open);
        }

        if (open)
        {
            CenterWindow();
        }
    }

    /// <summary>
    /// The frame is recorded before closing, so ShouldBlockPauseMenuUpdate stays true for the rest
    /// of this frame.
    /// </summary>
    private void Update()
    {
        if (_windowOpen && Input.GetKeyDown(KeyCode.Escape))
        {
            _suppressPauseMenuThroughFrame = Time.frameCount;
            SetWindowOpen(false);
        }
    }

    private void OnGUI()
    {
        if (!_windowOpen)
        {
            return;
        }

        // A zero-size rect, the default before any open, is centred here.
        if (_windowRect.width <= 0f || _windowRect.height <= 0f)
        {
            CenterWindow();
        }

        EnsureStyles();
        // A lower depth draws this window above other OnGUI content that has a higher depth.
        GUI.depth = -1000;

        var previousColor = GUI.color;
        var previousContentColor = GUI.contentColor;
        var previousBackgroundColor = GUI.backgroundColor;

        // Window/skin textures can have transparent pixels. Tint white so the texture itself
        // controls the rendered colour instead of multiplying it with the preceding Unity GUI state.
        GUI.color = Color.white;
        // The three GUI colours were saved above and are restored after the window, so this tint
        // does not leak into other OnGUI code.
        GUI.contentColor = new Color(0.94f, 1f, 0.97f, 1f);
        GUI.backgroundColor = new Color(0.30f, 0.72f, 0.52f, 1f);

        // GUI.Window returns the rect as moved by dragging. Storing it keeps the position across
        // frames.
        _windowRect = GUI.Window(
            WindowIdBase ^ GetInstanceID(),
            _windowRect,
            DrawWindow,
            "PEAK TWITCH INTEGRATION",
            _windowStyle);

        GUI.color = previousColor;
        GUI.contentColor = previousContentColor;
        GUI.backgroundColor = previousBackgroundColor;
    }

    /// <summary>
    /// Styles are built inside OnGUI because GUI.skin is usable only there. A non-null _windowStyle
    /// marks that all three styles and both textures exist.
    /// </summary>
    private void EnsureStyles()
    {
        if (_windowStyle != null)
        {
            return;
        }

        _windowBackground = MakeSolidTexture(
            "PEAK Twitch Integration opaque window",
            new Color32(16, 31, 27, 255));
        _panelBackground = MakeSolidTexture(
            "PEAK Twitch Integration panel",
            new Color32(28, 53, 45, 255));

        // Copying the skin style leaves the shared skin untouched. The zero border suits the 1x1
        // background, which has no edges to slice.
        _windowStyle = new GUIStyle(GUI.skin.window);
        _windowStyle.normal.background = _windowBackground;
        _windowStyle.onNormal.background = _windowBackground;
        _windowStyle.normal.textColor = new Color(0.78f, 1f, 0.88f, 1f);
        _windowStyle.fontStyle = FontStyle.Bold;
        _windowStyle.border = new RectOffset(0, 0, 0, 0);
        _windowStyle.padding = new RectOffset(16, 16, 30, 14);

        _panelStyle = new GUIStyle(GUI.skin.box);
        _panelStyle.normal.background = _panelBackground;
        _panelStyle.normal.textColor = Color.white;
        _panelStyle.border = new RectOffset(0, 0, 0, 0);
        _panelStyle.padding = new RectOffset(12, 12, 10, 10);
        _panelStyle.margin = new RectOffset(2, 2, 4, 4);

        _sectionHeaderStyle = new GUIStyle(GUI.skin.box);
        _sectionHeaderStyle.normal.background = _panelBackground;
        _sectionHeaderStyle.normal.textColor = new Color(0.72f, 1f, 0.84f, 1f);
        _sectionHeaderStyle.border = new RectOffset(0, 0, 0, 0);
        _sectionHeaderStyle.fontStyle = FontStyle.Bold;
        _sectionHeaderStyle.alignment = TextAnchor.MiddleCenter;
        _sectionHeaderStyle.padding = new RectOffset(8, 8, 7, 7);
    }

    /// <summary>
    /// The texture is 1x1 and HideAndDontSave, so scene unloads do not free it and OnDestroy
    /// destroys it explicitly. makeNoLongerReadable drops the CPU-side copy after upload.
    /// </summary>
    private static Texture2D MakeSolidTexture(string textureName, Color32 color)
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
        {
            name = textureName,
            hideFlags = HideFlags.HideAndDontSave
        };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Point;
        texture.SetPixel(0, 0, color);
        texture.Apply(false, makeNoLongerReadable: true);
        return texture;
    }

    /// <summary>
    /// At 1920x1080 this gives 720x720 at (600, 180). At 800x600 it gives 720x520 at (40, 40).
    /// Below 480x520 the clamp keeps the minimum size, so the offsets go negative and the window
    /// overflows the screen.
    /// </summary>
    private void CenterWindow()
    {
        var width = Mathf.Clamp(Screen.width - 80f, 480f, 720f);
        var height = Mathf.Clamp(Screen.height - 80f, 520f, 720f);
        _windowRect = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
    }

    private void DrawWindow(int windowId)
    {
        // The rect is in window-local coordinates, so the X sits at the title bar's right edge.
        // The drag strip below stops 42 px short of it so the button still receives clicks.
        if (GUI.Button(new Rect(_windowRect.width - 34f, 4f, 28f, 24f), "X"))
        {
            SetWindowOpen(false);
        }

        GUILayout.Space(12);
        DrawTabs();
        GUILayout.Space(8);

        _scroll = GUILayout.BeginScrollView(_scroll);

        if (_selectedTab == MenuTab.DeveloperTools)
        {
            DrawDeveloperTools();
        }
        else
        {
            DrawTwitchConnection();
            GUILayout.Space(16);
            DrawFeatures();
        }

        GUILayout.EndScrollView();
        // DragWindow is called last so earlier controls get first claim on the input.
        GUI.DragWindow(new Rect(0f, 0f, _windowRect.width - 42f, 30f));
    }

    private void DrawTabs()
    {
        GUILayout.BeginHorizontal();
        var previousColor = GUI.backgroundColor;

        GUI.backgroundColor = _selectedTab == MenuTab.Integration
            ? new Color(0.36f, 0.82f, 0.60f, 1f)
            : new Color(0.22f, 0.42f, 0.36f, 1f);
        if (GUILayout.Button("INTEGRATION"))
        {
            SelectTab(MenuTab.Integration);
        }

        GUI.backgroundColor = _selectedTab == MenuTab.DeveloperTools
            ? new Color(0.86f, 0.62f, 0.22f, 1f)
            : new Color(0.42f, 0.34f, 0.20f, 1f);
        if (GUILayout.Button("DEVELOPER TOOLS"))
        {
            SelectTab(MenuTab.DeveloperTools);
        }

        GUI.backgroundColor = previousColor;
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Only a real tab change resets the scroll, so the new tab starts at the top.
    /// </summary>
    private void SelectTab(MenuTab tab)
    {
        if (_selectedTab == tab)
        {
            return;
        }

        _selectedTab = tab;
        _scroll = Vector2.zero;
    }

    private void DrawTwitchConnection()
    {
        // The snapshot is read once per draw, so all button states in one frame agree with the
        // status text.
        var snapshot = Plugin.Twitch.Snapshot;
        GUILayout.Label("TWITCH CONNECTION", _sectionHeaderStyle);
        GUILayout.Label(snapshot.Status);
        if (!string.IsNullOrEmpty(snapshot.AccountName))
        {
            GUILayout.Label("Account: " + snapshot.AccountName);
        }

        GUILayout.Space(8);
        GUILayout.Label("Public Twitch Client ID:");
        _clientIdDraft = GUILayout.TextField(_clientIdDraft ?? string.Empty, 128);

        GUILayout.BeginHorizontal();
        var enabled = GUI.enabled;
        // CONNECT needs idle and not connected. NEW AUTHORIZATION needs only idle. DISCONNECT
        // needs busy or connected. Both connect buttons store the Client ID draft first.
        GUI.enabled = !snapshot.IsBusy && !snapshot.IsConnected;
        if (GUILayout.Button("CONNECT"))
        {
            Plugin.SetTwitchClientId(_clientIdDraft);
            Plugin.Twitch.Connect(false);
        }

        GUI.enabled = !snapshot.IsBusy;
        if (GUILayout.Button("NEW AUTHORIZATION"))
        {
            Plugin.SetTwitchClientId(_clientIdDraft);
            Plugin.Twitch.Connect(true);
        }

        GUI.enabled = snapshot.IsBusy || snapshot.IsConnected;
        if (GUILayout.Button("DISCONNECT"))
        {
            Plugin.Twitch.Disconnect(false);
        }

        // Restoring the caller's GUI.enabled keeps later controls from inheriting the last
        // button's state.
        GUI.enabled = enabled;
        GUILayout.EndHorizontal();

        // The activation block appears only while the snapshot carries a user code.
        if (!string.IsNullOrEmpty(snapshot.UserCode))
        {
            GUILayout.Space(10);
            GUILayout.Label("Activation code: " + snapshot.UserCode, _panelStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("OPEN TWITCH ACTIVATION"))
            {
                Application.OpenURL(snapshot.VerificationUri);
            }

            if (GUILayout.Button("COPY CODE"))
            {
                GUIUtility.systemCopyBuffer = snapshot.UserCode;
            }

            GUILayout.EndHorizontal();
        }

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("CREATE / FIND CLIENT ID"))
        {
            Application.OpenURL("https://dev.twitch.tv/console/apps");
        }

        if (GUILayout.Button("FORGET SAVED ACCOUNT"))
        {
            Plugin.Twitch.Disconnect(true);
        }

        GUILayout.EndHorizontal();

        GUILayout.Space(6);
        GUILayout.Label(
            "The Client ID is public. OAuth tokens are encrypted for your Windows account. " +
            "The integration listens directly to Twitch EventSub while PEAK is running.");
        GUILayout.Label("Last redemption: " + snapshot.LastRedemption);
    }

    private void DrawFeatures()
    {
        GUILayout.Label("FEATURES", _sectionHeaderStyle);

        GUILayout.BeginVertical(_panelStyle);
        GUILayout.Label("PEAK VOICE BALANCE");
        GUILayout.Label("Noise suppression, per-player automatic loudness leveling and a shared output level.");
        // Each toggle is compared with the Plugin value, so its setter runs only on an actual
        // change, not every frame.
        var enabled = GUILayout.Toggle(
            Plugin.ProcessingEnabled,
            Plugin.ProcessingEnabled ? "ENABLED" : "DISABLED");
        if (enabled != Plugin.ProcessingEnabled)
        {
            Plugin.SetProcessingEnabled(enabled);
        }

        GUILayout.Label(string.Format("Shared output: {0}%", Mathf.RoundToInt(Plugin.EqualizedVolumePercent)));
        var volume = GUILayout.HorizontalSlider(Plugin.EqualizedVolumePercent, 0f, 200f);
        // A change of at least 0.5 is needed before the value is rounded to a whole percent. For
        // example, from 100 a drag to 100.3 is ignored, while 100.6 stores 101.
        if (Mathf.Abs(volume - Plugin.EqualizedVolumePercent) >= 0.5f)
        {
            Plugin.SetEqualizedVolumePercent(Mathf.Round(volume));
        }

        GUILayout.EndVertical();

        GUILayout.Space(8);
        GUILayout.BeginVertical(_panelStyle);
        GUILayout.Label("CANNON LAUNCH");
        GUILayout.Label("Automatically manages the '[PEAK] Cannon Launch' Channel Points reward. The viewer must enter an exact PEAK player name.");

        var cannonEnabled = GUILayout.Toggle(
            Plugin.CannonLaunchEnabled,
            Plugin.CannonLaunchEnabled ? "ENABLED" : "DISABLED");
        if (cannonEnabled != Plugin.CannonLaunchEnabled)
        {
            Plugin.SetCannonLaunchEnabled(cannonEnabled);
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label("Reward cost:", GUILayout.Width(100f));
        _cannonCostDraft = GUILayout.TextField(_cannonCostDraft ?? string.Empty, 9, GUILayout.Width(110f));
        if (GUILayout.Button("APPLY", GUILayout.Width(90f)))
        {
            // Invalid or non-positive input, such as "abc", "0" or "-5", discards the draft and
            // shows the current cost again. After a valid value, the draft is reloaded from Plugin
            // so it shows what the setter stored. The 9-character limit keeps any all-digit entry,
            // up to 999999999, within int range.
            if (int.TryParse(_cannonCostDraft, out var cost) && cost > 0)
            {
                Plugin.SetCannonLaunchCost(cost);
                _cannonCostDraft = Plugin.CannonLaunchCost.ToString();
            }
            else
            {
                _cannonCostDraft = Plugin.CannonLaunchCost.ToString();
            }
        }

        if (GUILayout.Button("SYNC REWARD", GUILayout.Width(130f)))
        {
            Plugin.Twitch.SynchronizeCannonReward();
        }
        GUILayout.EndHorizontal();

        GUILayout.Label(string.Format("Launch power: {0}", Mathf.RoundToInt(Plugin.CannonLaunchForce)));
        // The slider snaps to steps of 50, and the 25 threshold is half a step. For example, from
        // 1000 a raw 1030 rounds to 1050 and is stored, while a raw 1020 rounds back to 1000.
        var cannonForce = Mathf.Round(
            GUILayout.HorizontalSlider(Plugin.CannonLaunchForce, 250f, 5000f) / 50f) * 50f;
        if (Mathf.Abs(cannonForce - Plugin.CannonLaunchForce) >= 25f)
        {
            Plugin.SetCannonLaunchForce(cannonForce);
        }

        GUILayout.Label(Plugin.Twitch.Snapshot.CannonRewardStatus);
        GUILayout.Label("Unknown, missing, ambiguous, dead or unavailable players are rejected and the viewer's points are refunded.");
        GUILayout.Label("The launch reaches vanilla clients. Guaranteed no-fall-damage for a remote player requires this mod on that player's client too.");
        GUILayout.EndVertical();

        GUILayout.Space(8);
        GUILayout.BeginVertical(_panelStyle);
        GUILayout.Label("TEAMMATE PUSH");
        GUILayout.Label($"Look directly at a nearby teammate and press {Plugin.TeammatePushKey} to shove them backward and knock them over.");

        var pushEnabled = GUILayout.Toggle(
            Plugin.TeammatePushEnabled,
            Plugin.TeammatePushEnabled ? "ENABLED" : "DISABLED");
        if (pushEnabled != Plugin.TeammatePushEnabled)
        {
            Plugin.SetTeammatePushEnabled(pushEnabled);
        }

        GUILayout.Label(string.Format("Shared push force: {0}", Mathf.RoundToInt(Plugin.EffectiveTeammatePushForce)));
        var wasPushEnabled = GUI.enabled;
        // The slider is disabled when the force cannot be edited, but a value is still computed
        // every frame. The setter is also guarded by CanEditTeammatePushForce. Snapping is to
        // steps of 25 with a 12.5 threshold.
        GUI.enabled = wasPushEnabled && Plugin.CanEditTeammatePushForce;
        var pushForce = Mathf.Round(GUILayout.HorizontalSlider(
            Plugin.EffectiveTeammatePushForce,
            TeammatePushController.MinimumPushForce,
            TeammatePushController.MaximumPushForce) / 25f) * 25f;
        if (Plugin.CanEditTeammatePushForce &&
            Mathf.Abs(pushForce - Plugin.EffectiveTeammatePushForce) >= 12.5f)
        {
            Plugin.SetTeammatePushForce(pushForce);
        }

        // This restores the state saved before the push slider, so the following labels are not
        // greyed out.
        GUI.enabled = wasPushEnabled;
        GUILayout.Label(Plugin.TeammatePushForceControlStatus);
        GUILayout.Label(string.Format(
            "Key: {0}   |   Range: {1:0.##} m   |   Fall protection: {2:0.#} s",
            Plugin.TeammatePushKey,
            Plugin.TeammatePushRange,
            Plugin.TeammatePushFallProtectionSeconds));
        GUILayout.Label("Fall protection ends at the first genuine landing. The pushed player needs this mod for that protection. No Twitch chat permission is used.");
        GUILayout.EndVertical();
    }

    private void DrawDeveloperTools()
    {
        GUILayout.Label("DEVELOPER TOOLS", _sectionHeaderStyle);
        GUILayout.Label("Local test utilities for development. The push dummy is not a real Photon user and does not occupy a multiplayer slot.");

        GUILayout.Space(8);
        GUILayout.BeginVertical(_panelStyle);
        GUILayout.Label("PUSH TEST BOT");
        GUILayout.Label("Spawns one stationary PEAK Character/Ragdoll dummy one metre in front of you. A second PEAK-style bar shows its stamina, debuffs, and received damage.");

        // Access is read once so the toggle and both buttons use the same answer in this frame.
        var canUseDeveloperTools = Plugin.DeveloperTools.CanUseDeveloperTools;
        var previousGuiEnabled = GUI.enabled;
        GUI.enabled = previousGuiEnabled && canUseDeveloperTools;
        var enabled = GUILayout.Toggle(
            Plugin.DeveloperToolsEnabled,
            Plugin.DeveloperToolsEnabled ? "ENABLED" : "DISABLED");
        if (enabled != Plugin.DeveloperToolsEnabled)
        {
            // Turning the tools off also removes any spawned test bots.
            Plugin.SetDeveloperToolsEnabled(enabled);
            if (!enabled)
            {
                Plugin.DeveloperTools.RemoveTestBots();
            }
        }

        GUI.enabled = previousGuiEnabled;
        GUILayout.Label(Plugin.DeveloperTools.AccessStatus);
        GUILayout.Label($"Spawn key: {Plugin.DeveloperTestBotSpawnKey}   |   Active test bots: {Plugin.DeveloperTools.ActiveDummyCount}");

        GUILayout.BeginHorizontal();
        // Spawning also needs the tools enabled. Removal needs at least one active bot.
        GUI.enabled = previousGuiEnabled && canUseDeveloperTools && Plugin.DeveloperToolsEnabled;
        if (GUILayout.Button("SPAWN / REPLACE TEST BOT"))
        {
            Plugin.DeveloperTools.SpawnOrReplaceTestBot();
        }

        GUI.enabled = previousGuiEnabled && canUseDeveloperTools && Plugin.DeveloperTools.ActiveDummyCount > 0;
        if (GUILayout.Button("REMOVE TEST BOT"))
        {
            Plugin.DeveloperTools.RemoveTestBots();
        }
        GUI.enabled = previousGuiEnabled;
        GUILayout.EndHorizontal();

        GUILayout.Label(Plugin.DeveloperTools.Status);
        GUILayout.Label($"To test fall damage: stand within 1.5 m, push the dummy with {Plugin.TeammatePushKey}, and watch its INJURY value. The dummy has no push fall protection.");
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Closing first lowers the shared open count. The listener is removed only if Initialize wired
    /// it. The HideAndDontSave textures are destroyed explicitly.
    /// </summary>
    private void OnDestroy()
    {
        SetWindowOpen(false);
        if (_initialized && _openButton != null)
        {
            _openButton.onClick.RemoveListener(ToggleWindow);
        }

        if (_windowBackground != null)
        {
            UnityEngine.Object.Destroy(_windowBackground);
        }

        if (_panelBackground != null)
        {
            UnityEngine.Object.Destroy(_panelBackground);
        }
    }

    /// <summary>
    /// Disabling the component closes the window so the count cannot stay above zero and keep
    /// blocking the pause menu.
    /// </summary>
    private void OnDisable()
    {
        SetWindowOpen(false);
    }
}

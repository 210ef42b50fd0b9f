/*
 * Adds a host-shared teammate push to the game, driven by a configurable key, and sets up the
 * Twitch and voice-balance services the other components rely on. Awake binds every setting, then
 * builds the voice runtime from them, applies all Harmony patches in the assembly, attaches the
 * push, cannon and developer-tool components, and starts the Twitch client. The static setters
 * persist a value and pass it on to whichever live object uses it. TeammatePushController keeps
 * the push force in a Photon room property written by the host, so every client pushes with the
 * same force, and falls back to the local saved value outside a room.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakTwitchIntegration
{
    /// <summary>
    /// Other components read settings through these static accessors rather than holding
    /// ConfigEntry objects; only the setters also forward a change to the voice runtime, the Twitch
    /// reward or the room.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "com.peaktwitchintegration";
        internal const string PluginName = "PEAK Twitch Integration";
        internal const string PluginVersion = "1.0.0";

        /// <summary>
        /// These entries are assigned only in Awake, so none of the static properties below may be
        /// read before Awake has run.
        /// </summary>
        private static ConfigEntry<string> _twitchClientId, _twitchAuthUrl, _twitchApiUrl, _twitchEventSubUrl;
        private static ConfigEntry<bool> _processingEnabled, _cannonLaunchEnabled, _teammatePushEnabled, _developerToolsEnabled;
        private static ConfigEntry<float> _equalizedVolumePercent, _cannonLaunchForce, _teammatePushForce;
        private static ConfigEntry<float> _teammatePushRange, _teammatePushLift, _teammatePushFallProtectionSeconds;
        private static ConfigEntry<int> _cannonLaunchCost;
        private static ConfigEntry<Key> _teammatePushKey, _developerTestBotSpawnKey;
        /// <summary>
        /// The three forwarding properties further down read through this controller, so they also
        /// depend on Awake having added it.
        /// </summary>
        private static TeammatePushController _teammatePush;
        private Harmony _harmony;

        internal static ManualLogSource Log { get; private set; }
        internal static VoiceBalanceRuntime Runtime { get; private set; }
        internal static TwitchClient Twitch { get; private set; }
        internal static DeveloperToolsController DeveloperTools { get; private set; }

        internal static string TwitchClientId => _twitchClientId.Value;
        internal static string TwitchAuthUrl => _twitchAuthUrl.Value;
        internal static string TwitchApiUrl => _twitchApiUrl.Value;
        internal static string TwitchEventSubUrl => _twitchEventSubUrl.Value;
        internal static bool ProcessingEnabled => _processingEnabled.Value;
        internal static float EqualizedVolumePercent => _equalizedVolumePercent.Value;
        internal static bool CannonLaunchEnabled => _cannonLaunchEnabled.Value;
        internal static int CannonLaunchCost => _cannonLaunchCost.Value;
        internal static float CannonLaunchForce => _cannonLaunchForce.Value;
        internal static bool TeammatePushEnabled => _teammatePushEnabled.Value;
        internal static float TeammatePushForce => _teammatePushForce.Value;
        internal static Key TeammatePushKey => _teammatePushKey.Value;
        internal static float TeammatePushRange => _teammatePushRange.Value;
        internal static float TeammatePushLift => _teammatePushLift.Value;
        internal static float TeammatePushFallProtectionSeconds => _teammatePushFallProtectionSeconds.Value;
        internal static bool DeveloperToolsEnabled => _developerToolsEnabled.Value;
        internal static Key DeveloperTestBotSpawnKey => _developerTestBotSpawnKey.Value;
        internal static float EffectiveTeammatePushForce => _teammatePush.EffectivePushForce;
        internal static bool CanEditTeammatePushForce => _teammatePush.CanEditPushForce;
        internal static string TeammatePushForceControlStatus => _teammatePush.ForceControlStatus;

        /// <summary>
        /// Settings are bound first because the runtime initializer reads ProcessingEnabled and
        /// EqualizedVolumePercent, and the Twitch client is created last, after the components it
        /// may drive exist.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _twitchClientId = Config.Bind("Twitch", "Client ID", string.Empty);
            _twitchAuthUrl = Config.Bind("Twitch", "Auth URL", "https://id.twitch.tv");
            _twitchApiUrl = Config.Bind("Twitch", "API URL", "https://api.twitch.tv/helix");
            _twitchEventSubUrl = Config.Bind("Twitch", "EventSub URL", "wss://eventsub.wss.twitch.tv/ws");
            _processingEnabled = Config.Bind("Voice Balance", "Enabled", true);
            _equalizedVolumePercent = Config.Bind("Voice Balance", "Shared Output Percent", 100f);
            _cannonLaunchEnabled = Config.Bind("Cannon Launch", "Enabled", true);
            _cannonLaunchCost = Config.Bind("Cannon Launch", "Cost", 500);
            _cannonLaunchForce = Config.Bind("Cannon Launch", "Force", 1500f);
            _teammatePushEnabled = Config.Bind("Teammate Push", "Enabled", true);
            _teammatePushForce = Config.Bind("Teammate Push", "Force", 400f);
            _teammatePushKey = Config.Bind("Teammate Push", "Key", Key.G);
            _teammatePushRange = Config.Bind("Teammate Push", "Range", 1.5f);
            _teammatePushLift = Config.Bind("Teammate Push", "Lift", 150f);
            _teammatePushFallProtectionSeconds = Config.Bind("Teammate Push", "Fall Protection Seconds", 6f);
            _developerToolsEnabled = Config.Bind("Developer Tools", "Enabled", false);
            _developerTestBotSpawnKey = Config.Bind("Developer Tools", "Test Bot Spawn Key", Key.F8);
            // Auto Level, Ignore Non Zero Sliders and Respect Mute are read once here and their
            // entries are not kept, so no setter in this class updates them afterwards.
            Runtime = new VoiceBalanceRuntime
            {
                Enabled = ProcessingEnabled,
                AutoLevel = Config.Bind("Voice Balance", "Auto Level", true).Value,
                IgnoreNonZeroSliders = Config.Bind("Voice Balance", "Ignore Non Zero Sliders", true).Value,
                RespectMute = Config.Bind("Voice Balance", "Respect Mute", true).Value,
                OutputLevel = EqualizedVolumePercent / 100f
            };

            // Using the GUID as the Harmony id lets OnDestroy remove exactly the patches applied
            // here.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            _teammatePush = gameObject.AddComponent<TeammatePushController>();
            gameObject.AddComponent<CannonLaunchController>();
            DeveloperTools = gameObject.AddComponent<DeveloperToolsController>();
            Twitch = new TwitchClient();
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
            // An automatic connection is attempted only when an account was saved earlier;
            // otherwise the client stays idle until asked to connect.
            if (Twitch.HasSavedAccount)
            {
                Twitch.Connect(false);
            }
        }

        private void OnDestroy()
        {
            Twitch.Disconnect(false);
            _harmony.UnpatchAll(PluginGuid);
        }

        /// <summary>
        /// Null becomes an empty string and surrounding whitespace is trimmed before saving.
        /// </summary>
        internal static void SetTwitchClientId(string value) => _twitchClientId.Value = (value ?? string.Empty).Trim();

        /// <summary>
        /// The runtime is updated together with the config entry so the change applies at once
        /// without a reload.
        /// </summary>
        internal static void SetProcessingEnabled(bool value)
        {
            _processingEnabled.Value = value;
            Runtime.Enabled = value;
        }

        /// <summary>
        /// The percent is limited to 0–200 and stored in the runtime as a fraction; for example 250
        /// is saved as 200 and gives an OutputLevel of 2.
        /// </summary>
        internal static void SetEqualizedVolumePercent(float value)
        {
            _equalizedVolumePercent.Value = Mathf.Clamp(value, 0f, 200f);
            Runtime.OutputLevel = EqualizedVolumePercent / 100f;
        }

        /// <summary>
        /// Both cannon setters ask the Twitch client to resync the reward after saving, so the
        /// channel reflects the new enabled state or cost; the cost is saved without any range
        /// check.
        /// </summary>
        internal static void SetCannonLaunchEnabled(bool value)
        {
            _cannonLaunchEnabled.Value = value;
            Twitch.SynchronizeCannonReward();
        }

        internal static void SetCannonLaunchCost(int value)
        {
            _cannonLaunchCost.Value = value;
            Twitch.SynchronizeCannonReward();
        }

        /// <summary>
        /// Force is kept within 250–5000, so an input of 100 is saved as 250.
        /// </summary>
        internal static void SetCannonLaunchForce(float value) => _cannonLaunchForce.Value = Mathf.Clamp(value, 250f, 5000f);

        internal static void SetTeammatePushEnabled(bool value) => _teammatePushEnabled.Value = value;

        /// <summary>
        /// Writes the value as given, with no clamping and no room publishing; the controller calls
        /// this only after it has clamped the value itself.
        /// </summary>
        internal static void SetLocalTeammatePushForce(float value) => _teammatePushForce.Value = value;

        /// <summary>
        /// Unlike SetLocalTeammatePushForce, this path clamps, publishes to the room, and does
        /// nothing for a client that is in a room but not its host.
        /// </summary>
        internal static void SetTeammatePushForce(float value) => _teammatePush.SetSharedPushForce(value);

        internal static void SetDeveloperToolsEnabled(bool value) => _developerToolsEnabled.Value = value;
    }

    /// <summary>
    /// Performs the push when the key is pressed and keeps the shared push force in step with the
    /// current Photon room.
    /// </summary>
    internal sealed class TeammatePushController : MonoBehaviour
    {
        internal const float MinimumPushForce = 200f;
        internal const float MaximumPushForce = 800f;

        /// <summary>
        /// Measured in unscaled time, so pausing or slowing the game does not stretch or skip the
        /// cooldown.
        /// </summary>
        private const float InputCooldownSeconds = 0.75f;
        /// <summary>
        /// Every client running this plugin reads and writes the same room custom property under
        /// this key.
        /// </summary>
        private const string RoomPushForceKey = "PTI_PUSH_FORCE";

        /// <summary>
        /// _trackedRoom lets a room change be detected, and _roomPushForceKnown tells whether
        /// _roomPushForce holds a value read or published for that room.
        /// </summary>
        private float _nextPushAt;
        private Photon.Realtime.Room _trackedRoom;
        private float _roomPushForce;
        private bool _roomPushForceKnown;

        /// <summary>
        /// Reading this can change state: it resyncs with the room, and as host may publish the
        /// local value when the room has none yet.
        /// </summary>
        internal float EffectivePushForce
        {
            get
            {
                SynchronizeRoomForce();
                return PhotonNetwork.InRoom && _roomPushForceKnown
                    ? _roomPushForce
                    : Plugin.TeammatePushForce;
            }
        }

        internal bool CanEditPushForce =>
            !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        internal string ForceControlStatus
        {
            get
            {
                if (!PhotonNetwork.InRoom)
                {
                    return "Saved host default; it will be shared when you host a lobby";
                }

                return PhotonNetwork.IsMasterClient
                    ? "Shared room setting (you are the host)"
                    : "Shared room setting controlled by the host";
            }
        }

        /// <summary>
        /// Outside a room the value is only saved locally and becomes the default a hosted lobby
        /// starts with.
        /// </summary>
        internal void SetSharedPushForce(float value)
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            // For example, 1000 is stored and published as 800.
            float clampedValue = Mathf.Clamp(
                value,
                MinimumPushForce,
                MaximumPushForce);
            Plugin.SetLocalTeammatePushForce(clampedValue);

            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            if (PhotonNetwork.InRoom && room != null)
            {
                PublishRoomForce(room, clampedValue);
            }
        }

        private void Update()
        {
            // Runs every frame, before any key check, so a host change or a new property value is
            // picked up even when nobody pushes.
            SynchronizeRoomForce();

            if (!Plugin.TeammatePushEnabled || Time.unscaledTime < _nextPushAt)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            // wasPressedThisFrame fires once per press, so holding the key does not repeat the
            // push.
            if (keyboard == null || !keyboard[Plugin.TeammatePushKey].wasPressedThisFrame)
            {
                return;
            }

            // The cooldown starts as soon as the key is accepted, even if no target is found
            // afterwards.
            _nextPushAt = Time.unscaledTime + InputCooldownSeconds;
            TryPushLookedAtTeammate(EffectivePushForce);
        }

        /// <summary>
        /// A dead or fully passed-out local player cannot push, and a target in either state cannot
        /// be pushed.
        /// </summary>
        private static void TryPushLookedAtTeammate(float forwardForce)
        {
            Character localCharacter = Character.localCharacter;
            MainCamera mainCamera = MainCamera.instance;
            if (localCharacter == null ||
                localCharacter.data == null ||
                localCharacter.data.dead ||
                localCharacter.data.fullyPassedOut ||
                mainCamera == null)
            {
                return;
            }

            Transform cameraTransform = mainCamera.transform;
            if (!TryFindTarget(
                localCharacter,
                cameraTransform.position,
                cameraTransform.forward,
                Plugin.TeammatePushRange,
                out Character target) || target == null ||
                target.data == null ||
                target.refs == null ||
                target.data.dead ||
                target.data.fullyPassedOut)
            {
                return;
            }

            // Only the horizontal part of the view direction is used, so looking down at a
            // teammate still pushes them sideways instead of into the ground.
            Vector3 horizontal = Vector3.ProjectOnPlane(
                cameraTransform.forward,
                Vector3.up);
            // When the camera points nearly straight up or down its flattened vector is close to
            // zero, so the character's facing is tried next, and world forward is the last resort.
            if (horizontal.sqrMagnitude < 0.0001f)
            {
                horizontal = Vector3.ProjectOnPlane(
                    localCharacter.transform.forward,
                    Vector3.up);
            }

            if (horizontal.sqrMagnitude < 0.0001f)
            {
                horizontal = Vector3.forward;
            }

            horizontal.Normalize();
            // With the defaults, facing along +Z, force 400 and lift 150 give a push of (0, 150,
            // 400).
            Vector3 push = horizontal * forwardForce + Vector3.up * Plugin.TeammatePushLift;

            bool isDeveloperBot =
                target.GetComponent<DeveloperTestBotMarker>() != null;

            // Local tests are expected to travel well beyond the normal
            // fall-damage envelope, so keep only the physics push.
            if (!isDeveloperBot)
            {
                CannonLaunchController.ProtectFromTeammatePush(
                    target,
                    Plugin.TeammatePushFallProtectionSeconds);
            }

            // In a room with a valid view the calls go out as RPCs to all clients so every copy of
            // the target moves; developer bots and offline play call the same methods locally with
            // the same arguments.
            if (!isDeveloperBot &&
                PhotonNetwork.InRoom &&
                target.refs.view != null &&
                target.refs.view.ViewID != 0)
            {
                target.refs.view.RPC("RPCA_Fall", RpcTarget.All, 1.1f, 0f);
                target.refs.view.RPC(
                    "RPCA_AddForceToBodyPart",
                    RpcTarget.All,
                    BodypartType.Torso,
                    Vector3.zero,
                    push);
            }
            else
            {
                target.RPCA_Fall(1.1f, 0f);
                target.RPCA_AddForceToBodyPart(
                    BodypartType.Torso,
                    Vector3.zero,
                    push);
            }

            Plugin.Log.LogInfo(
                $"Pushed teammate {GetBestName(target)} with {Plugin.TeammatePushKey} at force {forwardForce:0}.");
        }

        /// <summary>
        /// A property found in the room always wins; when none exists the host seeds it with its
        /// local value, while other clients use their local value until one arrives.
        /// </summary>
        private void SynchronizeRoomForce()
        {
            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            if (!PhotonNetwork.InRoom || room == null)
            {
                _trackedRoom = null;
                _roomPushForceKnown = false;
                return;
            }

            // Joining a different room drops the cached force so the previous room's value is
            // never reused.
            if (!ReferenceEquals(_trackedRoom, room))
            {
                _trackedRoom = room;
                _roomPushForceKnown = false;
            }

            if (TryReadRoomForce(room, out float sharedForce))
            {
                _roomPushForce = sharedForce;
                _roomPushForceKnown = true;
                return;
            }

            _roomPushForceKnown = false;
            if (PhotonNetwork.IsMasterClient)
            {
                PublishRoomForce(room, Plugin.TeammatePushForce);
            }
        }

        /// <summary>
        /// The value is cached only when SetCustomProperties accepts the request, so the host uses
        /// it right away without waiting for the round trip; on rejection the previous cache is
        /// left as is.
        /// </summary>
        private void PublishRoomForce(Photon.Realtime.Room room, float value)
        {
            float clampedValue = Mathf.Clamp(
                value,
                MinimumPushForce,
                MaximumPushForce);
            var properties = new ExitGames.Client.Photon.Hashtable
            {
                [RoomPushForceKey] = clampedValue
            };

            if (!room.SetCustomProperties(properties))
            {
                Plugin.Log.LogWarning(
                    "Could not publish the shared Teammate Push force.");
                return;
            }

            _roomPushForce = clampedValue;
            _roomPushForceKnown = true;
        }

        /// <summary>
        /// Convert.ToSingle accepts any numeric type a client may have stored, and the clamp keeps
        /// a value written by another client within 200–800; an unconvertible value counts as
        /// missing.
        /// </summary>
        private static bool TryReadRoomForce(
            Photon.Realtime.Room room,
            out float force)
        {
            force = 0f;
            if (!room.CustomProperties.ContainsKey(RoomPushForceKey))
            {
                return false;
            }

            object value = room.CustomProperties[RoomPushForceKey];
            try
            {
                force = Mathf.Clamp(
                    Convert.ToSingle(value),
                    MinimumPushForce,
                    MaximumPushForce);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The first character along the ray decides the result: the local player is skipped, while
        /// a disallowed character or a blocking non-character hit ends the search with no target.
        /// </summary>
        private static bool TryFindTarget(
            Character local,
            Vector3 origin,
            Vector3 direction,
            float range,
            out Character target)
        {
            target = null;

            // The configured range is held to 1–1.5, so a setting of 3 still reaches only 1.5
            // units.
            RaycastHit[] hits = Physics.RaycastAll(
                origin,
                direction,
                Mathf.Clamp(range, 1f, 1.5f),
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            // RaycastAll does not return hits in order, so they are sorted nearest first before
            // the first-hit rules are applied.
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));

            foreach (RaycastHit hit in hits)
            {
                Character hovered = hit.collider.GetComponentInParent<Character>();
                if (hovered == local)
                {
                    continue;
                }

                if (hovered == null)
                {
                    // Nearby terrain can block the ray. Keep a close-range
                    // aiming allowance, but do not push through distant walls.
                    if (hit.distance < 0.35f)
                    {
                        continue;
                    }

                    // Any non-character hit at 0.35 or more counts as a wall between the player
                    // and a target.
                    return false;
                }

                bool isDeveloperBot =
                    hovered.GetComponent<DeveloperTestBotMarker>() != null;
                // Only bots carrying the developer marker can be pushed; other bots, zombies and
                // the scoutmaster stop the search.
                if ((hovered.isBot && !isDeveloperBot) ||
                    hovered.isZombie ||
                    hovered.isScoutmaster)
                {
                    return false;
                }

                target = hovered;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers the Photon owner's nickname, then characterName, then a fixed placeholder; a
        /// whitespace-only nickname counts as absent.
        /// </summary>
        internal static string GetBestName(Character character)
        {
            string player = character.photonView?.Owner?.NickName ?? string.Empty;
            return string.IsNullOrWhiteSpace(player)
                ? character.characterName ?? "Unknown player"
                : player;
        }
    }
}

using System;
using System.Collections;
using System.Net.WebSockets;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakTwitchIntegration
{
    internal sealed class TeammatePushController : MonoBehaviour
    {
        internal const float MinimumPushForce = 200f;
        internal const float MaximumPushForce = 800f;

        private const float InputCooldownSeconds = 0.75f;
        private const string RoomPushForceKey = "PTI_PUSH_FORCE";

        private float _nextPushAt;
        private Photon.Realtime.Room _trackedRoom;
        private float _roomPushForce;
        private bool _roomPushForceKnown;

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

        internal void SetSharedPushForce(float value)
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                return;
            }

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
            SynchronizeRoomForce();

            if (!Plugin.TeammatePushEnabled || Time.unscaledTime < _nextPushAt)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard[Plugin.TeammatePushKey].wasPressedThisFrame)
            {
                return;
            }

            _nextPushAt = Time.unscaledTime + InputCooldownSeconds;
            TryPushLookedAtTeammate(EffectivePushForce);
        }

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

            Vector3 horizontal = Vector3.ProjectOnPlane(
                cameraTransform.forward,
                Vector3.up);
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

        private void SynchronizeRoomForce()
        {
            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            if (!PhotonNetwork.InRoom || room == null)
            {
                _trackedRoom = null;
                _roomPushForceKnown = false;
                return;
            }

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

        private static bool TryFindTarget(
            Character local,
            Vector3 origin,
            Vector3 direction,
            float range,
            out Character target)
        {
            target = null;

            RaycastHit[] hits = Physics.RaycastAll(
                origin,
                direction,
                Mathf.Clamp(range, 1f, 1.5f),
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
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

                    return false;
                }

                bool isDeveloperBot =
                    hovered.GetComponent<DeveloperTestBotMarker>() != null;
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

        private static string GetBestName(Character character)
        {
            string player = character.photonView?.Owner?.NickName ?? string.Empty;
            return string.IsNullOrWhiteSpace(player)
                ? character.characterName ?? "Unknown player"
                : player;
        }
    }
}

/*
 * Turns cannon-launch redemptions from the Twitch client into launches and shields each launched
 * player from fall damage until their first landing. Each frame, Update drains the queued
 * redemptions, checks the typed name against the non-bot players, and either launches the match or
 * refuses. Every redemption is reported back as fulfilled or cancelled. Protection is a static map
 * from character to an expiry time. For a character owned by another client, the entry is sent as
 * a Photon event to that owner, whose OnEvent stores it. A Harmony prefix on CheckFallDamage
 * consults EndProtectionOnLanding, which removes the entry and skips the original method while it
 * is still in force.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakTwitchIntegration
{
    internal sealed class CannonLaunchController : MonoBehaviour
    {
        /// <summary>
        /// Sender and receiver must agree on this code, because OnEvent ignores every event with
        /// another code.
        /// </summary>
        private const byte FallProtectionEventCode = 187;
        private const float CannonFallProtectionSeconds = 15f;

        /// <summary>
        /// Keys are characters and values are Time.time deadlines. Entries leave the map only
        /// through EndProtectionOnLanding, so a character that never lands keeps its entry.
        /// </summary>
        private static readonly Dictionary<Character, float> ProtectedUntil = new Dictionary<Character, float>();

        internal static void ProtectFromTeammatePush(Character target, float seconds)
        {
            PhotonView view = target.refs?.view;
            // Offline, without a view, or for the local player's own character, the deadline is
            // written here. Otherwise it is written on the owner's client when the event arrives
            // there.
            if (!PhotonNetwork.InRoom || view == null || view.IsMine)
            {
                ProtectedUntil[target] = Time.time + seconds;
                return;
            }

            // Only clients with this plug-in act on the event.
            PhotonNetwork.RaiseEvent(
                FallProtectionEventCode,
                new object[] { view.ViewID, seconds },
                new RaiseEventOptions { TargetActors = new[] { view.Owner.ActorNumber } },
                SendOptions.SendReliable);
        }

        /// <summary>The first landing ends the protection; true when it takes no fall damage.</summary>
        internal static bool EndProtectionOnLanding(Character character)
        {
            // Remove runs before the time check, so any landing clears the entry, even an expired
            // one. Example: protected at time 100 for 15 s and landing at 120 removes the entry
            // and returns false, so fall damage applies.
            if (character == null || !ProtectedUntil.TryGetValue(character, out float until) || !ProtectedUntil.Remove(character) || Time.time > until)
            {
                return false;
            }

            Plugin.Log.LogInfo($"{TeammatePushController.GetBestName(character)} landed under fall protection.");
            return true;
        }

        private void Awake()
        {
            // The handler is static, but the subscription is tied to this component's lifetime,
            // and OnDestroy removes it.
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        private void OnDestroy()
        {
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        }

        private static void OnEvent(EventData data)
        {
            // content[0] is the view id and content[1] the seconds, in the order
            // ProtectFromTeammatePush packs them. An id whose view is not found or has no
            // Character is ignored.
            if (data.Code == FallProtectionEventCode && data.CustomData is object[] content &&
                PhotonView.Find(Convert.ToInt32(content[0]))?.GetComponent<Character>() is Character target)
            {
                ProtectedUntil[target] = Time.time + Convert.ToSingle(content[1]);
            }
        }

        private void Update()
        {
            // The loop empties the whole queue in one frame, so several redemptions made at once
            // are handled together.
            while (Plugin.Twitch.TryTakeRedemption(out CannonLaunchRedemption redemption))
            {
                string name = redemption.PlayerName;
                // Names must match exactly, and bots never count. Two players with the same name
                // give a refusal rather than a guess.
                Character[] matches = Character.AllCharacters.Where(c => !c.isBot && TeammatePushController.GetBestName(c) == name).ToArray();
                // The first failing check supplies the refusal text, and null means launch. The
                // disabled/no-run check comes before the name checks, so it wins even when the
                // name is also wrong.
                string refusal =
                    !Plugin.CannonLaunchEnabled || Character.localCharacter == null ? "Cannon Launch is disabled or no run is in progress" :
                    matches.Length > 1 ? $"'{name}' matches several players" :
                    matches.Length == 0 ? $"no player is named '{name}'" :
                    matches[0].data.dead ? name + " is dead" :
                    matches[0].data.passedOut || matches[0].data.fullyPassedOut ? name + " is passed out" : null;
                if (refusal == null)
                {
                    Launch(matches[0]);
                }

                // Every redemption is completed whether it was launched or refused, and a refused
                // one is marked cancelled.
                Plugin.Twitch.CompleteRedemption(
                    redemption,
                    refusal == null,
                    refusal == null ? $"{redemption.Viewer} launched {name} (FULFILLED)" : $"{redemption.Viewer}: {refusal}; points refunded (CANCELED)");
            }
        }

        private static void Launch(Character target)
        {
            Vector3 force = Vector3.up * Plugin.CannonLaunchForce;
            // Protection is set before the force is applied, so it is already in place when the
            // resulting landing is checked.
            ProtectFromTeammatePush(target, CannonFallProtectionSeconds);
            PhotonView view = target.refs.view;
            // A view id of 0 means the view has no network identity, so the local calls below are
            // used instead of RPCs.
            if (PhotonNetwork.InRoom && view != null && view.ViewID != 0)
            {
                // RpcTarget.All also runs the call on this client.
                view.RPC("RPCA_Fall", RpcTarget.All, 2f, 0f);
                view.RPC("RPCA_AddForceToBodyPart", RpcTarget.All, BodypartType.Torso, Vector3.zero, force);
            }
            else
            {
                target.RPCA_Fall(2f, 0f);
                target.RPCA_AddForceToBodyPart(BodypartType.Torso, Vector3.zero, force);
            }
        }
    }

    [HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
    internal static class CharacterMovementCheckFallDamagePatch
    {
        /// <summary>
        /// In Harmony, a prefix returning false skips the original method, so a protected landing
        /// causes no fall damage.
        /// </summary>
        private static bool Prefix(CharacterMovement __instance) =>
            !CannonLaunchController.EndProtectionOnLanding(__instance.GetComponent<Character>());
    }
}

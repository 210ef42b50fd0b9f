/*
 * Harmony patches that hook Photon Voice playback and the game's per-character voice level. Each
 * incoming float voice frame is handed in place to a per-speaker processor from
 * VoiceProcessorRegistry, along with a settings snapshot. Unlinking a speaker removes its registry
 * entry. For remote characters, under certain settings, the vanilla level update is replaced with
 * a fixed level or silence.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;

namespace PeakTwitchIntegration;

[HarmonyPatch]
internal static class SpeakerOnAudioFramePatch
{
    /// <summary>
    /// Interlocked.Exchange returns the previous value, so only the first processing exception is
    /// logged and later ones are swallowed.
    /// </summary>
    private static int _processingFailureLogged;

    private static MethodBase TargetMethod() =>
        AccessTools.Method(
            typeof(Speaker),
            "OnAudioFrame",
            new[] { typeof(FrameOut<float>) });

    private static void Prefix(Speaker __instance, FrameOut<float> frame)
    {
        if (frame?.Buf == null || frame.Buf.Length == 0 || !Plugin.Runtime.Enabled)
        {
            return;
        }

        try
        {
            // The prefix runs before the original OnAudioFrame, so the buffer is altered before
            // the speaker consumes it. A null processor skips processing.
            VoiceProcessorRegistry.GetOrCreate(__instance)
                ?.Process(frame.Buf, Plugin.Runtime.Snapshot());
        }
        catch (Exception exception)
        {
            if (System.Threading.Interlocked.Exchange(ref _processingFailureLogged, 1) == 0)
            {
                Plugin.Log.LogError($"Incoming voice processing was bypassed after an error: {exception}");
            }
        }
    }
}

[HarmonyPatch]
internal static class SpeakerUnlinkPatch
{
    private static MethodBase TargetMethod() =>
        AccessTools.Method(typeof(Speaker), "Unlink");

    private static void Prefix(Speaker __instance)
    {
        VoiceProcessorRegistry.Remove(__instance);
    }
}

[HarmonyPatch(typeof(CharacterVoiceHandler), "UpdateAudioLevel")]
internal static class CharacterVoiceHandlerUpdateAudioLevelPatch
{
    private const float GameDefaultPlayerLevel = 0.5f;

    /// <summary>
    /// Returning false makes Harmony skip the original UpdateAudioLevel, so the slider value is
    /// ignored. Returning true keeps vanilla behaviour for the local character or when any setting
    /// is off.
    /// </summary>
    private static bool Prefix(Character ___m_character, ref float ___audioLevel)
    {
        var settings = Plugin.Runtime;
        if (!settings.Enabled || !settings.AutoLevel || !settings.IgnoreNonZeroSliders ||
            ___m_character == null || ___m_character.IsLocal)
        {
            return true;
        }

        var playerLevel =
            AudioLevels.GetPlayerLevel(___m_character.photonView.Owner.UserId);
        // For example, a slider at 0 gives level 0 when RespectMute is on, and a slider at 0.3
        // gives 0.5.
        if (settings.RespectMute && playerLevel <= 0.0001f)
        {
            ___audioLevel = 0f;
        }
        else
        {
            ___audioLevel = GameDefaultPlayerLevel;
        }

        return false;
    }
}

/*
 * Balances each speaker's voice frame by frame. Each frame's RMS level updates a tracked noise
 * floor and a smoothed gate that quietens frames near that floor. An optional smoothed gain pulls
 * speech toward a common target level. The product of gate, leveling gain and the shared output
 * level then scales and clips every sample in place. The registry gives each Speaker its own
 * VoiceProcessor, so this smoothing state carries across that speaker's frames, while the settings
 * arrive as a copy made by Snapshot.
 */
using System;
using System.Collections.Concurrent;
using Photon.Voice.Unity;

namespace PeakTwitchIntegration;

internal sealed class VoiceBalanceRuntime
{
    internal bool Enabled { get; set; }

    internal bool AutoLevel { get; set; }

    internal bool IgnoreNonZeroSliders { get; set; }

    internal bool RespectMute { get; set; }

    internal float OutputLevel { get; set; }

    /// <summary>A copy for the audio thread.</summary>
    internal VoiceBalanceRuntime Snapshot() => (VoiceBalanceRuntime)MemberwiseClone();
}

internal static class VoiceProcessorRegistry
{
    /// <summary>
    /// One processor per speaker. Removing a speaker drops its floor and gain state, and a later
    /// frame starts fresh.
    /// </summary>
    private static readonly ConcurrentDictionary<Speaker, VoiceProcessor> Processors = new();

    internal static VoiceProcessor GetOrCreate(Speaker speaker) => Processors.GetOrAdd(speaker, _ => new VoiceProcessor());

    internal static void Remove(Speaker speaker) => Processors.TryRemove(speaker, out _);
}

/// <summary>Noise suppression, then leveling to a common loudness, then the shared output level.</summary>
internal sealed class VoiceProcessor
{
    private const float TargetLevel = 0.1f;
    private const float MinimumGain = 0.25f;
    private const float MaximumGain = 8f;
    private const float GainSmoothing = 0.2f;
    private const float GateSmoothing = 0.5f;
    private const float MinimumNoiseFloor = 0.0001f;
    private const float MaximumNoiseFloor = 0.01f;
    private const float NoiseFloorRisePerFrame = 1.005f;
    private const float NoiseMargin = 2f;
    private const float NoiseAttenuation = 0.1f;

    /// <summary>
    /// The floor starts at its maximum, so early frames at or below 0.02 count as noise until quiet
    /// frames pull the floor down.
    /// </summary>
    private float _noiseFloor = MaximumNoiseFloor;
    private float _gateGain = 1f;
    private float _levelGain = 1f;

    internal void Process(float[] samples, VoiceBalanceRuntime settings)
    {
        double sum = 0;
        foreach (float sample in samples)
        {
            sum += sample * sample;
        }

        float level = (float)Math.Sqrt(sum / samples.Length);

        // The floor follows quiet frames at once and rises slowly, so speech does not lift it.
        _noiseFloor = Math.Min(Math.Max(Math.Min(level, _noiseFloor * NoiseFloorRisePerFrame), MinimumNoiseFloor), MaximumNoiseFloor);
        // A frame is noise when its level is at most twice the floor.
        bool noise = level <= _noiseFloor * NoiseMargin;
        // The gate moves halfway toward 0.1 on noise and toward 1 otherwise, so one noise frame
        // starting from 1 gives 0.55.
        _gateGain += ((noise ? NoiseAttenuation : 1f) - _gateGain) * GateSmoothing;

        if (!settings.AutoLevel)
        {
            // With leveling off, the gain resets to 1 at once instead of easing back.
            _levelGain = 1f;
        }
        else if (!noise)
        {
            // Example: a level of 0.05 wants 2, and a level of 0.001 wants 100, which is clamped
            // to 8. Each speech frame closes 20 % of the gap. Noise frames keep the last gain, so
            // silence is not boosted.
            float wanted = Math.Min(Math.Max(TargetLevel / level, MinimumGain), MaximumGain);
            _levelGain += (wanted - _levelGain) * GainSmoothing;
        }

        float gain = _gateGain * _levelGain * settings.OutputLevel;
        for (int i = 0; i < samples.Length; i++)
        {
            // Scaled samples are clipped to the range -1 to 1.
            samples[i] = Math.Min(Math.Max(samples[i] * gain, -1f), 1f);
        }
    }
}

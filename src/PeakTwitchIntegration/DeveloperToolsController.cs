/*
 * Lets a developer key spawn one stand-alone test bot one metre in front of the local character,
 * replacing any earlier one, and draws the bot's stamina, afflictions and injury in an on-screen
 * label while it exists. Only one bot is tracked, through _testBot, so spawning, removing, the
 * count and the label all read that single field.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakTwitchIntegration;

/// <summary>
/// This empty component only tags the spawned object as a developer test bot.
/// </summary>
internal sealed class DeveloperTestBotMarker : MonoBehaviour
{
}

internal sealed class DeveloperToolsController : MonoBehaviour
{
    private Character _testBot;

    internal bool CanUseDeveloperTools => Character.localCharacter != null;

    internal string AccessStatus => CanUseDeveloperTools ? "Available in this level." : "Enter a level with your character first.";

    /// <summary>
    /// The count is only ever 0 or 1, because each spawn removes the previous bot first.
    /// </summary>
    internal int ActiveDummyCount => _testBot != null ? 1 : 0;

    internal string Status { get; private set; } = "No test bot spawned.";

    internal void SpawnOrReplaceTestBot()
    {
        if (!CanUseDeveloperTools)
        {
            Status = AccessStatus;
            return;
        }

        // Removing first keeps at most one bot alive.
        RemoveTestBots();
        Transform local = Character.localCharacter.transform;
        _testBot = new GameObject("PEAK Push Test Bot", typeof(Character), typeof(CharacterMovement), typeof(Collider), typeof(DeveloperTestBotMarker)).GetComponent<Character>();
        // Flattening the look direction onto the ground plane and normalizing it places the bot
        // one metre ahead at the player's height. When the player looks straight up or down, the
        // projection is zero and the bot lands on the player's position.
        _testBot.transform.position = local.position + Vector3.ProjectOnPlane(local.forward, Vector3.up).normalized;
        _testBot.characterName = "TestBot";
        _testBot.isBot = true;
        Status = "Spawned a test bot one metre ahead.";
        Plugin.Log.LogInfo(Status);
    }

    internal void RemoveTestBots()
    {
        if (_testBot == null)
        {
            return;
        }

        Destroy(_testBot.gameObject);
        _testBot = null;
        Status = "Removed the test bot.";
        Plugin.Log.LogInfo(Status);
    }

    private void Update()
    {
        // wasPressedThisFrame fires once per key press, so holding the key does not respawn the
        // bot every frame.
        if (Plugin.DeveloperToolsEnabled && Keyboard.current[Plugin.DeveloperTestBotSpawnKey].wasPressedThisFrame)
        {
            SpawnOrReplaceTestBot();
        }
    }

    private void OnGUI()
    {
        if (_testBot == null)
        {
            return;
        }

        CharacterData data = _testBot.data;
        // Injury is pulled out for its own field and left out of the list below. If the key is
        // missing, the value stays 0.
        data.afflictions.TryGetValue("Injury", out float injury);
        // Only afflictions above zero are listed. P0 shows fractions as whole percentages, so 0.25
        // prints as 25 %.
        string afflictions = string.Join(", ", data.afflictions
            .Where(affliction => affliction.Key != "Injury" && affliction.Value > 0f)
            .Select(affliction => $"{affliction.Key} {affliction.Value:P0}"));
        GUI.Label(
            new Rect(20f, Screen.height - 60f, 520f, 28f),
            $"TEST BOT   Stamina: {data.currentStamina:P0}   |   Afflictions: {(afflictions.Length == 0 ? "none" : afflictions)}   |   INJURY: {injury:P0}");
    }
}

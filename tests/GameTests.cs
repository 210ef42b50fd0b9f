using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.Unity;
using PeakTwitchIntegration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
  private static readonly float[] Wave = Enumerable.Range(0, 480).Select(i => MathF.Sin(i * 0.13f)).ToArray();
  private readonly string _config = Directory.CreateTempSubdirectory().FullName;

  public GameTests() => Host.Start(_config, null);

  internal static void Play(params string[] lines) => Array.ForEach(lines, Host.Do);

  private static Button ButtonNamed(string name) => Object.FindObjectsOfType<Button>().Single(b => b.gameObject.name == name);

  private static float Rms(float[] samples) => MathF.Sqrt(samples.Average(s => s * s));

  private static float Voice(string player, float loudness)
  {
    float[] samples = null;
    for (int frame = 0; frame < 60; frame++)
      Host.Find(player).GetComponent<Speaker>().Receive(new FrameOut<float>(samples = Wave.Select(s => s * loudness).ToArray()));
    return Rms(samples);
  }

  [Fact]
  public void StartPatchesTheGameAndSavesSettings()
  {
    Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(MainMenu), "Start")).Postfixes, p => p.owner == Plugin.PluginGuid);
    Plugin.SetCannonLaunchCost(777);
    Assert.Equal(777, new ConfigFile(Path.Combine(_config, Plugin.PluginGuid + ".cfg"), false).Bind("Cannon Launch", "Cost", 0).Value);
  }

  [Fact]
  public void MainMenuButtonIsAddedOnceAndOpensTheWindow()
  {
    new GameObject("MainMenu", typeof(MainMenu));
    Play("frames 1", "button OpenTwitchIntegration", "click 3");
    Assert.Contains("PUSH TEST BOT", GUI.Transcript);
    Assert.False(ButtonNamed("OpenTwitchIntegration").gameObject.activeSelf);
    Host.Do("key Escape");
    Assert.Empty(GUI.Transcript);
    Play("button OpenTwitchIntegration", "click 1");
    Assert.Empty(GUI.Transcript);
    Assert.True(ButtonNamed("OpenTwitchIntegration").gameObject.activeSelf);
  }

  [Fact]
  public void PauseMenuButtonOpensTheWindowAndHoldsBackThePauseHandler()
  {
    Play("level Alice", "pause", "button PeakTwitchIntegration_PauseMenuButton");
    Button settings = ButtonNamed("SettingsButton"), twitch = ButtonNamed("PeakTwitchIntegration_PauseMenuButton");
    Assert.Equal(settings.transform.GetSiblingIndex() + 1, twitch.transform.GetSiblingIndex());
    Assert.Equal("TWITCH INTEGRATION", twitch.gameObject.GetComponentsInChildren<TMPro.TMP_Text>(true).Single().text);
    Assert.Same(twitch, settings.navigation.selectOnDown);
    Assert.Contains("== PEAK TWITCH INTEGRATION ==", GUI.Transcript);
    Host.Do("key Escape");
    Assert.Empty(GUI.Transcript);
    Assert.True(settings.gameObject.activeInHierarchy);
    int settingsClicks = 0;
    settings.onClick.AddListener(() => settingsClicks++);
    Play("button SettingsButton", "key Escape");
    Assert.Equal(1, settingsClicks);
    Assert.False(settings.gameObject.activeInHierarchy);
  }

  [Fact]
  public void VoiceBalanceBringsPlayersToOneLevel()
  {
    Play("level Alice", "teammate Bob 0 0 5", "teammate Carol 0 0 6");
    Assert.InRange(Voice("Carol", 0.6f) / Voice("Bob", 0.1f), 0.8f, 1.25f);
    Plugin.SetEqualizedVolumePercent(0f);
    Assert.Equal(0f, Voice("Bob", 0.1f));
  }

  [Fact]
  public void VoiceBalanceSuppressesNoiseAndFollowsItsSettings()
  {
    Play("level Alice", "teammate Bob 0 0 5");
    Assert.True(Voice("Bob", 0.004f) < 0.2f * 0.004f * Rms(Wave));
    foreach (var (sliderLevel, enabled, heard) in new[] { (0.8f, true, 0.5f), (0f, true, 0f), (0.8f, false, 0.8f) })
    {
      AudioLevels.Levels["user-2"] = sliderLevel;
      Plugin.SetProcessingEnabled(enabled);
      Host.Do("frames 1");
      Assert.Equal(heard, Host.Find("Bob").GetComponent<CharacterVoiceHandler>().AudioLevel);
    }

    Assert.Equal(0.3f * Rms(Wave), Voice("Bob", 0.3f), 5);
  }

  [Fact]
  public void PushKnocksOverTheLookedAtTeammateWhoLandsOnceWithoutDamage()
  {
    Play("level Alice", "teammate Bob 0 0 1", "key G", "land Bob 10");
    CharacterData bob = Host.Find("Bob").data;
    Assert.Equal(1.1f, bob.fallSeconds);
    Assert.Equal(400f, bob.lastForce.z);
    Assert.Empty(bob.afflictions);
    Host.Do("land Bob 10");
    Assert.True(bob.afflictions["Injury"] > 0f);
  }

  [Fact]
  public void PushNeedsRangeASightLineAndTheCooldownAndUsesTheHostsForce()
  {
    Play("level Alice", "teammate Bob 0 0 3", "key G");
    Assert.Equal(0f, Host.Find("Bob").data.fallSeconds);
    new GameObject("Wall", typeof(Collider)).transform.position = new Vector3(0f, 0f, 1.5f);
    Play("teammate Dan 0 0 2", "frames 40", "key G");
    Assert.Equal(0f, Host.Find("Dan").data.fallSeconds);
    Play("level Alice host", "teammate Bob 0 0 1", "frames 40", "key G");
    Plugin.SetTeammatePushForce(650f);
    Assert.Equal(650f, PhotonNetwork.CurrentRoom.CustomProperties["PTI_PUSH_FORCE"]);
    Host.Do("key G");
    Assert.Equal(400f, Host.Find("Bob").data.lastForce.z);
    Play("frames 40", "key G");
    Assert.Equal(650f, Host.Find("Bob").data.lastForce.z);
    Play("level Alice client 300", "teammate Bob 0 0 1", "frames 40");
    Assert.False(Plugin.CanEditTeammatePushForce);
    Plugin.SetTeammatePushForce(800f);
    Host.Do("key G");
    Assert.Equal(300f, Host.Find("Bob").data.lastForce.z);
  }

  [Fact]
  public void DeveloperToolsSpawnReplaceAndRemoveOneTestBot()
  {
    Plugin.DeveloperTools.SpawnOrReplaceTestBot();
    Assert.Equal(0, Plugin.DeveloperTools.ActiveDummyCount);
    Host.Do("level Alice");
    Plugin.SetDeveloperToolsEnabled(true);
    Host.Do("key F8");
    Plugin.DeveloperTools.SpawnOrReplaceTestBot();
    Assert.Equal(1f, Assert.Single(Object.FindObjectsOfType<DeveloperTestBotMarker>()).transform.position.z);
    Assert.Contains("INJURY", GUI.Transcript);
    Plugin.DeveloperTools.RemoveTestBots();
    Assert.Empty(Object.FindObjectsOfType<DeveloperTestBotMarker>());
  }
}

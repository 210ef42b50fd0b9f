/*
 * Drives the plug-in end to end through Host: each test instance gets a fresh temporary config
 * folder and restarts the plug-in in its constructor, plays actions with Host.Do, and reads
 * results from the GUI transcript, character data, Harmony's patch info and the config file.
 * Twitch tests start a local TwitchStandIn server, restart the plug-in pointed at it, approve the
 * device login by fetching its verification URI, and read the server's /state JSON. Until is the
 * shared wait, advancing one frame per try.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using HarmonyLib;
using PeakTwitchIntegration;
using UnityEngine;
using Xunit;
using Button = UnityEngine.UI.Button;
using Object = UnityEngine.Object;

public class Tests
{
  private static readonly HttpClient Http = new();
  /// <summary>
  /// A unit sine of 480 samples, about 0.707 rms, which Voice scales by loudness.
  /// </summary>
  private static readonly float[] Wave = Enumerable.Range(0, 480).Select(i => MathF.Sin(i * 0.13f)).ToArray();
  private readonly string _config = Directory.CreateTempSubdirectory().FullName;

  public Tests() => Host.Start(_config, null);

  private static void Play(params string[] lines) => Array.ForEach(lines, Host.Do);
  private static Button ButtonNamed(string name) => Object.FindObjectsOfType<Button>().Single(b => b.gameObject.name == name);
  private static CharacterData Data(string name) => Host.Find(name).data;
  private static float Rms(float[] samples) => MathF.Sqrt(samples.Average(s => s * s));

  /// <summary>
  /// Returns the rms of the last of 60 frames as left after the Speaker received it, since that
  /// array is the one passed in.
  /// </summary>
  private static float Voice(string player, float loudness)
  {
    float[] samples = null;
    for (int frame = 0; frame < 60; frame++)
      Host.Find(player).GetComponent<Photon.Voice.Unity.Speaker>().Receive(new(samples = Wave.Select(s => s * loudness).ToArray()));
    return Rms(samples);
  }

  /// <summary>
  /// Tries up to 200 times, one frame and 50 ms apart, about ten seconds, then asserts with the
  /// Twitch status as the failure message.
  /// </summary>
  private static void Until(Func<bool> condition)
  {
    for (int i = 0; i < 200 && !condition(); i++)
    {
      Host.Do("frames 1");
      Thread.Sleep(50);
    }

    Assert.True(condition(), Twitch.Status);
  }

  /// <summary>
  /// Port 0 lets the system pick a free port, so the real URL is read from Urls after StartAsync.
  /// </summary>
  private string StartWithTwitch(params string[] options)
  {
    var server = TwitchStandIn.Create(options.Append("--urls=http://127.0.0.1:0").ToArray());
    server.StartAsync().Wait();
    Host.Start(_config, server.Urls.First());
    Plugin.SetTwitchClientId("test-client");
    return server.Urls.First();
  }

  private static void Approve()
  {
    Until(() => Twitch.State == TwitchConnectionState.WaitingForAuthorization);
    Http.GetStringAsync(Twitch.VerificationUri).Wait();
    Until(() => Twitch.IsConnected);
  }

  private static TwitchConnectionSnapshot Twitch => Plugin.Twitch.Snapshot;

  private static JsonNode State(string url, string list, int index) => JsonNode.Parse(Http.GetStringAsync(url + "/state").Result)[list][index];

  [Fact]
  public void StartPatchesTheGameAndSavesSettings()
  {
    Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(MainMenu), "Start")).Postfixes, p => p.owner == Plugin.PluginGuid);
    Plugin.SetCannonLaunchCost(777);
    Assert.Contains("Cost = 777", File.ReadAllText(Path.Combine(_config, Plugin.PluginGuid + ".cfg")));
  }

  [Fact]
  public void MainMenuButtonIsAddedOnceAndOpensTheWindow()
  {
    new GameObject("MainMenu", typeof(MainMenu));
    // Once open, the window lists PUSH TEST BOT and the menu button is hidden; Escape empties the
    // transcript, and after reopening, control 1 leaves it empty and shows the button again.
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
    // The plug-in's button must sit right after Settings and be reached from it by moving down.
    // The first Escape closes only the Twitch window while the pause page stays; with the window
    // closed, Escape hides the pause menu.
    Play("level Alice", "pause", "button PeakTwitchIntegration_PauseMenuButton");
    Button settings = ButtonNamed("SettingsButton"), twitch = ButtonNamed("PeakTwitchIntegration_PauseMenuButton");
    Assert.Equal(settings.transform.GetSiblingIndex() + 1, twitch.transform.GetSiblingIndex());
    Assert.Equal("TWITCH INTEGRATION", twitch.gameObject.GetComponentsInChildren<TMPro.TMP_Text>(true).Single().text);
    Assert.Same(twitch, settings.navigation.selectOnDown);
    Assert.NotEmpty(GUI.Transcript);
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
  public void VoiceBalanceLevelsPlayersSuppressesNoiseAndFollowsItsSettings()
  {
    Play("level Alice", "teammate Bob 0 0 5", "teammate Carol 0 0 6", "teammate Dan 0 0 7");
    // Carol at 0.6 and Bob at 0.1 must come out within 0.8 to 1.25 of each other, while Dan at
    // 0.004, about 0.0028 rms in, must come out under 0.00057.
    Assert.InRange(Voice("Carol", 0.6f) / Voice("Bob", 0.1f), 0.8f, 1.25f);
    Assert.True(Voice("Dan", 0.004f) < 0.2f * 0.004f * Rms(Wave));
    // user-2 is Bob's key. With processing on, a slider of 0.8 reads as 0.5 and 0 stays 0; with it
    // off, the raw 0.8 comes through, and Bob's voice passes unchanged to five places.
    foreach (var (slider, enabled, level) in new[] { (0.8f, true, 0.5f), (0f, true, 0f), (0.8f, false, 0.8f) })
    {
      AudioLevels.Levels["user-2"] = slider;
      Plugin.SetProcessingEnabled(enabled);
      Host.Do("frames 1");
      Assert.Equal(level, Host.Find("Bob").GetComponent<CharacterVoiceHandler>().AudioLevel);
    }

    Assert.Equal(0.3f * Rms(Wave), Voice("Bob", 0.3f), 5);
    Plugin.SetProcessingEnabled(true);
    Plugin.SetEqualizedVolumePercent(0f);
    Assert.Equal(0f, Voice("Bob", 0.1f));
  }

  [Fact]
  public void PushKnocksOverTheLookedAtTeammateInRangeWithTheHostsForce()
  {
    // At 1 m the host's push knocks Bob over for 1.1 s with force 400, and landing from 10 m right
    // after adds no injury, where CheckFallDamage alone adds (10 - 4) × 0.04 = 24%.
    Play("level Alice host", "teammate Bob 0 0 1", "key G", "land Bob 10");
    Assert.Equal((1.1f, 400f), (Data("Bob").fallSeconds, Data("Bob").lastForce.z));
    Assert.Empty(Data("Bob").afflictions);
    Plugin.SetTeammatePushForce(650f);
    Assert.Equal(650f, Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties["PTI_PUSH_FORCE"]);
    // Landing first does injure, an immediate second G pushes nothing new, and after 40 frames the
    // push uses the host's new 650.
    Play("land Bob 10", "key G");
    Assert.True(Data("Bob").afflictions["Injury"] > 0f);
    Assert.Equal(400f, Data("Bob").lastForce.z);
    Play("frames 40", "key G");
    Assert.Equal(650f, Data("Bob").lastForce.z);
    // A client uses the room's 300: Carol at 3 m is out of reach, Dan at 1.9 m behind a wall at
    // 1.5 m is not pushed, and the client's own 800 changes nothing.
    Play("level Alice client 300", "teammate Carol 0 0 3", "frames 40", "key G");
    new GameObject("Wall", typeof(Collider)).transform.position = new Vector3(0f, 0f, 1.5f);
    Play("teammate Dan 0 0 1.9", "frames 40", "key G");
    Assert.Equal((0f, 0f), (Data("Carol").fallSeconds, Data("Dan").fallSeconds));
    Plugin.SetTeammatePushForce(800f);
    Play("teammate Bob 0 0 1", "frames 40", "key G");
    Assert.Equal(300f, Data("Bob").lastForce.z);
  }

  [Fact]
  public void DeveloperToolsSpawnReplaceAndRemoveOneTestBot()
  {
    // A spawn before any level makes no bot; in one, with tools on and F8 pressed, it makes
    // exactly one at z 1 and the window shows INJURY.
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

  [Fact]
  public void ConnectWaitsForApprovalSavesTheAccountAndRefreshesItsDeadToken()
  {
    // Codes last 3 s and tokens 2 s: the first request is left to expire and the second approved;
    // the token file must not hold the text access_token, and after 2.5 s a restart must still
    // connect before Disconnect(true) deletes the file.
    string url = StartWithTwitch("--code-seconds", "3", "--token-seconds", "2");
    Plugin.Twitch.Connect(true);
    Until(() => Twitch.Status.Contains("expired"));
    Plugin.Twitch.Connect(false);
    Thread.Sleep(1500);
    Approve();
    Assert.Equal("streamer", Twitch.AccountName);
    string tokenPath = Path.Combine(_config, "PeakTwitchIntegration.tokens");
    Assert.DoesNotContain("access_token", File.ReadAllText(tokenPath));
    Thread.Sleep(2500);
    Host.Start(_config, url);
    Until(() => Twitch.IsConnected);
    Plugin.Twitch.Disconnect(true);
    Assert.False(File.Exists(tokenPath));
  }

  [Fact]
  public void RewardFollowsTheCostAndRedemptionsLaunchOrAreRefunded()
  {
    string url = StartWithTwitch();
    // Dan is added twice and Carol is dead, so of the four redemptions only Bob's is fulfilled;
    // Nobody, Dan and Carol come back CANCELED, and Bob's last force has Plugin.CannonLaunchForce
    // as y. The reward starts at 500 and follows the setting to 450.
    Play("level Alice", "teammate Bob 0 0 5", "teammate Dan 0 0 6", "teammate Dan 0 0 7", "teammate Carol 0 0 8");
    Data("Carol").dead = true;
    Plugin.Twitch.Connect(false);
    Approve();
    Assert.Equal(500, (int)State(url, "rewards", 0)["cost"]);
    Plugin.SetCannonLaunchCost(450);
    Until(() => (int)State(url, "rewards", 0)["cost"] == 450);
    foreach (string name in new[] { "Bob", "Nobody", "Dan", "Carol" })
      Http.PostAsync($"{url}/redeem?user=viewer&input={name}", null).Wait();
    Until(() => (string)State(url, "redemptions", 3)["status"] != "UNFULFILLED");
    Assert.Equal(new[] { "FULFILLED", "CANCELED", "CANCELED", "CANCELED" }, Enumerable.Range(0, 4).Select(i => (string)State(url, "redemptions", i)["status"]));
    Assert.Equal(Plugin.CannonLaunchForce, Data("Bob").lastForce.y);
  }
}

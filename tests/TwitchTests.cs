using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PeakTwitchIntegration;
using Xunit;

public class TwitchTests
{
  private static readonly HttpClient Http = new HttpClient();
  private readonly string _config = Directory.CreateTempSubdirectory().FullName;

  private async Task<string> StartWithStandIn(params string[] options)
  {
    var server = TwitchStandIn.Create(new[] { "--urls", "http://127.0.0.1:0" }.Concat(options).ToArray());
    await server.StartAsync();
    Host.Start(_config, server.Urls.First());
    Plugin.SetTwitchClientId("test-client");
    return server.Urls.First();
  }

  private static void Until(Func<bool> condition)
  {
    for (int i = 0; i < 200 && !condition(); i++)
    {
      Host.Do("frames 1");
      Thread.Sleep(50);
    }

    Assert.True(condition());
  }

  private static void ConnectAndApprove()
  {
    Plugin.Twitch.Connect(false);
    Until(() => Plugin.Twitch.Snapshot.UserCode != null);
    Http.GetStringAsync(Plugin.Twitch.Snapshot.VerificationUri).Wait();
    Until(() => Plugin.Twitch.Snapshot.IsConnected);
  }

  private static JsonNode State(string url, string list, int index) => JsonNode.Parse(Http.GetStringAsync(url + "/state").Result)[list][index];

  [Fact]
  public async Task ConnectAuthorizesOnceAndTheSavedAccountReconnects()
  {
    string url = await StartWithStandIn();
    ConnectAndApprove();
    Assert.Equal("streamer", Plugin.Twitch.Snapshot.AccountName);
    string tokenPath = Path.Combine(_config, "PeakTwitchIntegration.tokens");
    Assert.DoesNotContain("access_token", File.ReadAllText(tokenPath));
    Host.Start(_config, url);
    Until(() => Plugin.Twitch.Snapshot.IsConnected);
    Plugin.Twitch.Disconnect(true);
    Assert.False(File.Exists(tokenPath));
  }

  [Fact]
  public async Task RewardFollowsTheCostAndRedemptionsLaunchOrAreRefunded()
  {
    string url = await StartWithStandIn();
    GameTests.Play("level Alice", "teammate Bob 0 0 5", "teammate Dan 0 0 6", "teammate Dan 0 0 7", "teammate Carol 0 0 8");
    Host.Find("Carol").data.dead = true;
    ConnectAndApprove();
    Until(() => (int?)State(url, "rewards", 0)?["cost"] == 500);
    Plugin.SetCannonLaunchCost(450);
    Until(() => (int)State(url, "rewards", 0)["cost"] == 450);
    foreach (string name in new[] { "Bob", "Nobody", "Dan", "Carol" })
      await Http.PostAsync($"{url}/redeem?user=viewer&input={name}", null);
    Until(() => (string)State(url, "redemptions", 3)["status"] != "UNFULFILLED");
    Assert.Equal(new[] { "FULFILLED", "CANCELED", "CANCELED", "CANCELED" }, Enumerable.Range(0, 4).Select(i => (string)State(url, "redemptions", i)["status"]));
    Assert.Equal(Plugin.CannonLaunchForce, Host.Find("Bob").data.lastForce.y);
    Assert.Equal(0f, Host.Find("Carol").data.lastForce.y);
    Host.Do("land Bob 30");
    Assert.Empty(Host.Find("Bob").data.afflictions);
  }

  [Fact]
  public async Task ActivationWaitsThenExpiresAndADeadTokenIsRefreshed()
  {
    await StartWithStandIn("--code-seconds", "3");
    Plugin.Twitch.Connect(false);
    Thread.Sleep(1500);
    Assert.Equal(TwitchConnectionState.WaitingForAuthorization, Plugin.Twitch.Snapshot.State);
    Until(() => Plugin.Twitch.Snapshot.Status.Contains("expired"));
    await StartWithStandIn("--token-seconds", "1");
    ConnectAndApprove();
    Plugin.Twitch.Disconnect(false);
    Thread.Sleep(1500);
    Plugin.Twitch.Connect(false);
    Until(() => Plugin.Twitch.Snapshot.IsConnected);
  }
}

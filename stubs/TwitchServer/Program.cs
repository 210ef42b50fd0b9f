// Stand-in for Twitch's id, Helix and EventSub servers on 127.0.0.1; an opened activation address is approved.
// A redemption: POST /redeem?user=VIEWER&input=TEXT; all it keeps: GET /state.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

public static class TwitchStandIn
{
  public static void Main(string[] args) => Create(args).Run();

  /// <summary>
  /// Unlike Twitch, opening the activation address approves the code without any login.
  /// </summary>
  public static WebApplication Create(string[] args)
  {
    WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
    builder.Logging.ClearProviders();
    builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
    WebApplication app = builder.Build();
    int tokenSeconds = app.Configuration.GetValue("token-seconds", 14400), codeSeconds = app.Configuration.GetValue("code-seconds", 1800);
    var codes = new ConcurrentDictionary<string, (string UserCode, DateTime Expires)>();
    var approved = new ConcurrentDictionary<string, bool>();
    var tokens = new ConcurrentDictionary<string, DateTime>();
    var sessions = new ConcurrentDictionary<string, Channel<string>>();
    var state = new JsonObject { ["rewards"] = new JsonArray(), ["redemptions"] = new JsonArray(), ["subscribed"] = new JsonArray() };

    string NewId() => Guid.NewGuid().ToString("N")[..12];
    JsonArray List(string name) => state[name].AsArray();
    IResult Answer(int status, object body, string log = null)
    {
      if (log != null)
        Console.WriteLine("[Twitch stand-in] " + log);
      return Results.Json(body, statusCode: status);
    }
    IResult Error(int status, string message) => Answer(status, new { status, message });
    IResult Data(JsonNode item, string log) => Answer(200, new JsonObject { ["data"] = new JsonArray(item.DeepClone()) }, log);
    string Envelope(string type, JsonNode payload) => new JsonObject { ["metadata"] = new JsonObject { ["message_type"] = type }, ["payload"] = payload }.ToJsonString();
    bool Authorized(HttpRequest request) => tokens.TryGetValue(request.Headers.Authorization.ToString().Split(' ').Last(), out DateTime expires) && expires > DateTime.UtcNow;
    IResult IssueTokens()
    {
      string access = NewId(), refresh = NewId();
      tokens[access] = DateTime.UtcNow.AddSeconds(tokenSeconds);
      tokens["refresh:" + refresh] = DateTime.MaxValue;
      return Answer(200, new { access_token = access, refresh_token = refresh }, "Issued tokens.");
    }

    app.UseWebSockets();
    app.Use(async (context, next) =>
      await (context.Request.Path.StartsWithSegments("/helix") && !Authorized(context.Request) ? Error(401, "Invalid OAuth token").ExecuteAsync(context) : next()));
    app.MapPost("/oauth2/device", (HttpRequest request) =>
    {
      string deviceCode = NewId(), userCode = NewId()[..8].ToUpperInvariant();
      codes[deviceCode] = (userCode, DateTime.UtcNow.AddSeconds(codeSeconds));
      return Answer(200, new { device_code = deviceCode, user_code = userCode, verification_uri = $"http://{request.Host}/activate?user_code={userCode}", interval = 1 }, "Activation code " + userCode);
    });
    app.MapGet("/activate", (string user_code) =>
    {
      approved[user_code] = true;
      return Answer(200, "Approved.", "streamer approved " + user_code);
    });
    app.MapPost("/oauth2/token", (HttpRequest request) =>
    {
      string deviceCode = request.Form["device_code"], refresh = request.Form["refresh_token"];
      if (refresh != null)
        return tokens.TryRemove("refresh:" + refresh, out _) ? IssueTokens() : Error(400, "Invalid refresh token");
      if (!codes.TryGetValue(deviceCode, out var code) || code.Expires < DateTime.UtcNow)
        return Error(400, "invalid device code");
      return approved.ContainsKey(code.UserCode) && codes.TryRemove(deviceCode, out _) ? IssueTokens() : Error(400, "authorization_pending");
    });
    app.MapGet("/oauth2/validate", (HttpRequest request) => Authorized(request) ? Answer(200, new { login = "streamer" }) : Error(401, "invalid token"));
    // Always the same fixed user, whichever token is sent, while Twitch answers the token's owner.
    app.MapGet("/helix/users", () => Data(new JsonObject { ["id"] = "1001", ["login"] = "streamer", ["display_name"] = "streamer" }, null));
    // Ignores broadcaster_id and only_manageable_rewards, returning every stored reward.
    app.MapGet("/helix/channel_points/custom_rewards", () => { lock (state) return Answer(200, new JsonObject { ["data"] = List("rewards").DeepClone() }); });
    app.MapPost("/helix/{**list}", async (HttpRequest request, string list) =>
    {
      JsonNode item = await JsonNode.ParseAsync(request.Body);
      item["id"] = NewId();
      lock (state)
        List(list.StartsWith("eventsub") ? "subscribed" : "rewards").Add(item);
      return Data(item, "Created " + item.ToJsonString());
    });
    app.MapMethods("/helix/channel_points/custom_rewards/{redemptions?}", new[] { "PATCH" }, async (HttpRequest request, string redemptions, string id) =>
    {
      JsonObject changes = (await JsonNode.ParseAsync(request.Body)).AsObject();
      lock (state)
      {
        JsonNode item = List(redemptions ?? "rewards").FirstOrDefault(r => (string)r["id"] == id && (string)r["status"] is null or "UNFULFILLED");
        if (item == null)
          return Error(404, "Not found or already completed");
        foreach (var change in changes)
          item[change.Key] = change.Value?.DeepClone();
        return Data(item, "Updated " + item.ToJsonString());
      }
    });
    app.MapPost("/redeem", (string user, string input) =>
    {
      var redemption = new JsonObject { ["id"] = NewId(), ["user_login"] = user.ToLowerInvariant(), ["user_name"] = user, ["user_input"] = input, ["status"] = "UNFULFILLED" };
      lock (state)
      {
        if (List("rewards").Count == 0)
          return Error(404, "No reward yet");
        // Every redemption uses the first reward, whatever rewards exist.
        redemption["reward"] = List("rewards")[0].DeepClone();
        List("redemptions").Add(redemption);
        foreach (JsonNode subscription in List("subscribed"))
          sessions.GetValueOrDefault((string)subscription["transport"]["session_id"])?.Writer.TryWrite(Envelope("notification", new JsonObject { ["event"] = redemption.DeepClone() }));
        return Answer(200, redemption.DeepClone(), $"{user} redeemed with '{input}'");
      }
    });
    app.MapGet("/state", () => { lock (state) return Answer(200, state.DeepClone()); });
    app.Map("/ws", async (HttpContext context) =>
    {
      using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
      string id = NewId();
      Channel<string> outbox = sessions[id] = Channel.CreateUnbounded<string>();
      string message = Envelope("session_welcome", new JsonObject { ["session"] = new JsonObject { ["id"] = id, ["keepalive_timeout_seconds"] = 10 } });
      try
      {
        while (true)
        {
          await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, context.RequestAborted);
          using var wait = new CancellationTokenSource(5000);
          try { message = await outbox.Reader.ReadAsync(wait.Token); }
          catch (OperationCanceledException) { message = Envelope("session_keepalive", new JsonObject()); }
        }
      }
      catch (Exception)
      {
        sessions.TryRemove(id, out _);
      }
    });
    return app;
  }
}

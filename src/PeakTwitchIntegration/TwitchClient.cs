/*
 * Links the game to a streamer's Twitch account on background tasks. It authorizes with the
 * device-code flow and keeps the tokens encrypted on disk. It creates or updates the cannon
 * Channel Points reward, then listens on an EventSub WebSocket for redemptions, which it queues
 * for the game thread. Connect starts RunAsync under a fresh CancellationTokenSource; RunAsync
 * reuses or obtains tokens, reads the broadcaster, syncs the reward and stays in ListenAsync.
 * State and status fields are written under _gate, and SetState drops updates from a cancelled
 * session, so an old task cannot overwrite a newer one. The game polls TryTakeRedemption and
 * answers each redemption with CompleteRedemption.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Newtonsoft.Json.Linq;

namespace PeakTwitchIntegration;

/// <summary>Works on background tasks; the game reads its state through <see cref="Snapshot"/>.</summary>
internal sealed class TwitchClient
{
    /// <summary>
    /// The title is how an existing reward is found again when syncing, and how notifications are
    /// matched to this feature.
    /// </summary>
    private const string CannonRewardTitle = "[PEAK] Cannon Launch";
    private const string Scopes = "channel:manage:redemptions";

    /// <summary>
    /// This lock guards _session and the fields copied into Snapshot, so readers see one consistent
    /// moment.
    /// </summary>
    private readonly object _gate = new();
    private readonly HttpClient _http = new();
    /// <summary>
    /// The network task fills this queue and the game thread drains it; the concurrent queue needs
    /// no lock.
    /// </summary>
    private readonly ConcurrentQueue<CannonLaunchRedemption> _redemptions = new();
    /// <summary>
    /// The session is null when disconnected or after the current session failed.
    /// </summary>
    private CancellationTokenSource _session;
    private TwitchConnectionState _state;
    private string _status = "Not connected.";
    private string _accountName, _userCode, _verificationUri;
    private string _lastRedemption = "none";
    private string _cannonRewardStatus = "The reward syncs once connected.";
    private string _clientId, _accessToken, _refreshToken, _broadcasterId;

    internal TwitchConnectionSnapshot Snapshot
    {
        get
        {
            lock (_gate)
            {
                return new TwitchConnectionSnapshot(_state, _status, _accountName, _userCode, _verificationUri, _lastRedemption, _cannonRewardStatus);
            }
        }
    }

    /// <summary>
    /// Each call reads, decrypts and parses the token file again.
    /// </summary>
    internal bool HasSavedAccount => LoadTokens() != null;

    private static string TokenPath => Path.Combine(Paths.ConfigPath, "PeakTwitchIntegration.tokens");

    internal void Connect(bool newAuthorization)
    {
        // The token source is created outside the lock so that swapping it in stays a short locked
        // step.
        var session = new CancellationTokenSource();
        lock (_gate)
        {
            // A running session is kept unless a new authorization was asked for. In that case the
            // old session is cancelled, and its later SetState calls and failure reports are
            // ignored.
            if (_session != null && !newAuthorization)
            {
                return;
            }

            _session?.Cancel();
            _session = session;
            // The client id is read once per session, and later requests use this copy.
            _clientId = Plugin.TwitchClientId;
        }

        SetState(session.Token, TwitchConnectionState.Connecting, "Connecting to Twitch...");
        // The work runs off the game thread, and progress reaches the game only through Snapshot.
        Task.Run(() => RunAsync(newAuthorization, session));
    }

    internal void Disconnect(bool forgetAccount)
    {
        lock (_gate)
        {
            _session?.Cancel();
            _session = null;
            _state = TwitchConnectionState.Disconnected;
            _status = forgetAccount ? "Disconnected; saved account forgotten." : "Disconnected from Twitch.";
            // The chained assignment clears all three fields at once.
            _accountName = _userCode = _verificationUri = null;
        }

        if (forgetAccount)
        {
            // File.Delete does nothing when the file does not exist.
            File.Delete(TokenPath);
        }
    }

    internal void SynchronizeCannonReward()
    {
        // The sync runs in the background, and its result appears in the reward status later.
        if (Snapshot.IsConnected)
        {
            Task.Run(SynchronizeCannonRewardAsync);
            return;
        }

        _cannonRewardStatus = "Connect to Twitch before syncing the reward.";
    }

    /// <summary>
    /// This returns false when nothing is queued.
    /// </summary>
    internal bool TryTakeRedemption(out CannonLaunchRedemption redemption) => _redemptions.TryDequeue(out redemption);

    internal void CompleteRedemption(CannonLaunchRedemption redemption, bool fulfilled, string outcome)
    {
        Plugin.Log.LogInfo("Cannon Launch: " + outcome);
        _lastRedemption = outcome;
        // The status update runs in the background, and the game does not wait for Twitch's
        // answer.
        Task.Run(() => SendApiAsync(
            "PATCH",
            $"/channel_points/custom_rewards/redemptions?broadcaster_id={_broadcasterId}&reward_id={redemption.RewardId}&id={redemption.RedemptionId}",
            new JObject { ["status"] = fulfilled ? "FULFILLED" : "CANCELED" }));
    }

    private async Task RunAsync(bool newAuthorization, CancellationTokenSource session)
    {
        CancellationToken cancellation = session.Token;
        try
        {
            // Exceptions thrown anywhere below end in the catch, which marks the session
            // disconnected with the message.
            if (string.IsNullOrWhiteSpace(_clientId))
            {
                throw new InvalidOperationException("enter your public Twitch Client ID first.");
            }

            // A new authorization ignores saved tokens, so the device flow always runs.
            JObject saved = newAuthorization ? null : LoadTokens();
            _accessToken = (string)saved?["access_token"];
            _refreshToken = (string)saved?["refresh_token"];
            // Saved tokens are used only if they validate or can be refreshed; otherwise the
            // streamer must approve a new code.
            if (saved == null || !await ValidateOrRefreshAsync())
            {
                await AuthorizeAsync(cancellation);
            }

            // With no query, Helix /users answers the account the token belongs to. Its id becomes
            // the broadcaster id for reward, redemption and subscription calls.
            JToken user = (await SendApiAsync("GET", "/users", null))["data"][0];
            _broadcasterId = (string)user["id"];
            _accountName = (string)user["display_name"];
            // The reward sync catches its own errors and only sets its status, so a failed sync
            // still lets listening start.
            await SynchronizeCannonRewardAsync();
            await ListenAsync(cancellation);
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                // Only the current session reports failure. A replaced or disconnected session,
                // whose cancellation also throws here, leaves the newer state alone.
                if (_session == session)
                {
                    _session = null;
                    _state = TwitchConnectionState.Disconnected;
                    _status = "Twitch connection failed: " + exception.Message;
                    _userCode = _verificationUri = null;
                }
            }
        }
    }

    private async Task<bool> ValidateOrRefreshAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Plugin.TwitchAuthUrl + "/oauth2/validate");
        request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", _accessToken);
        using HttpResponseMessage response = await _http.SendAsync(request);
        // Any unsuccessful validation, not just expiry, leads to one refresh attempt.
        return response.IsSuccessStatusCode || await RefreshAsync();
    }

    private async Task<bool> RefreshAsync() =>
        (await PostFormAsync("/oauth2/token", "client_id", _clientId, "grant_type", "refresh_token", "refresh_token", _refreshToken))["access_token"] != null;

    private async Task AuthorizeAsync(CancellationToken cancellation)
    {
        SetState(cancellation, TwitchConnectionState.RequestingAuthorization, "Requesting a Twitch activation code...");
        JObject device = await PostFormAsync("/oauth2/device", "client_id", _clientId, "scopes", Scopes);
        lock (_gate)
        {
            // An answer without a user code throws with the server's message, which ends the
            // session with it.
            _userCode = (string)device["user_code"] ?? throw new InvalidOperationException((string)device["message"]);
            _verificationUri = (string)device["verification_uri"];
        }

        SetState(cancellation, TwitchConnectionState.WaitingForAuthorization, "Open the Twitch activation page and approve the code.");
        while (true)
        {
            // Polling waits the interval the server gave. Cancelling the session throws out of the
            // wait and ends the flow.
            await Task.Delay(TimeSpan.FromSeconds((double)device["interval"]), cancellation);
            JObject answer = await PostFormAsync(
                "/oauth2/token",
                "client_id", _clientId,
                "scopes", Scopes,
                "device_code", (string)device["device_code"],
                "grant_type", "urn:ietf:params:oauth:grant-type:device_code");
            string message = (string)answer["message"];
            // PostFormAsync has already stored and saved the tokens from this answer.
            if (answer["access_token"] != null)
            {
                _userCode = _verificationUri = null;
                return;
            }

            // authorization_pending means keep polling. Any other message stops the flow, and an
            // expired code gets a friendlier text.
            if (message != "authorization_pending")
            {
                throw new InvalidOperationException(message == "invalid device code" ? "the activation code expired; press CONNECT for a new one." : message);
            }
        }
    }

    /// <summary>Posts a form to the auth server; tokens in the answer are kept and saved encrypted.</summary>
    private async Task<JObject> PostFormAsync(string path, params string[] pairs)
    {
        var form = new Dictionary<string, string>();
        // Arguments alternate name and value. For example ("client_id", id, "scopes", s) gives two
        // form fields, and an odd count throws on the missing value.
        for (int i = 0; i < pairs.Length; i += 2)
        {
            form[pairs[i]] = pairs[i + 1];
        }

        using HttpResponseMessage response = await _http.PostAsync(Plugin.TwitchAuthUrl + path, new FormUrlEncodedContent(form));
        JObject answer = JObject.Parse(await response.Content.ReadAsStringAsync());
        // Every answer carrying tokens is persisted, whether it comes from the device poll or from
        // a refresh.
        if (answer["access_token"] != null)
        {
            _accessToken = (string)answer["access_token"];
            _refreshToken = (string)answer["refresh_token"];
            // The client id is saved with the tokens so that LoadTokens can reject tokens issued
            // to a different client id.
            answer["client_id"] = _clientId;
            File.WriteAllBytes(TokenPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(answer.ToString()), null, DataProtectionScope.CurrentUser));
        }

        return answer;
    }

    private JObject LoadTokens()
    {
        try
        {
            JObject saved = JObject.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), null, DataProtectionScope.CurrentUser)));
            // Tokens saved under another client id count as no saved account.
            return (string)saved["client_id"] == Plugin.TwitchClientId ? saved : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Helix request; a 401 refreshes the token once and repeats the request.</summary>
    private async Task<JObject> SendApiAsync(string method, string pathAndQuery, JObject body, bool retry = true)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), Plugin.TwitchApiUrl + pathAndQuery);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        request.Headers.Add("Client-Id", _clientId);
        // Requests without a body, such as GET, send no content.
        request.Content = body == null ? null : new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await _http.SendAsync(request);
        // The body is read before the status check, so an error message can include Twitch's text.
        string text = await response.Content.ReadAsStringAsync();
        // The repeat passes retry false, so each request refreshes at most once. If the refresh
        // fails, the 401 is thrown below.
        if (response.StatusCode == HttpStatusCode.Unauthorized && retry && await RefreshAsync())
        {
            return await SendApiAsync(method, pathAndQuery, body, false);
        }

        return response.IsSuccessStatusCode
            ? JObject.Parse(text)
            : throw new InvalidOperationException($"Twitch answered {(int)response.StatusCode}: {text}");
    }

    private async Task SynchronizeCannonRewardAsync()
    {
        string status;
        try
        {
            string rewards = "/channel_points/custom_rewards?broadcaster_id=" + _broadcasterId;
            // Cost and enabled are sent on every sync, so changed settings reach an existing
            // reward too.
            var wanted = new JObject { ["cost"] = Plugin.CannonLaunchCost, ["is_enabled"] = Plugin.CannonLaunchEnabled };
            // The sync looks only at rewards this client may manage, and takes the first whose
            // title matches.
            JToken reward = (await SendApiAsync("GET", rewards + "&only_manageable_rewards=true", null))["data"]
                .FirstOrDefault(candidate => (string)candidate["title"] == CannonRewardTitle);
            if (reward == null)
            {
                // Title, prompt and the input requirement are sent only on creation, and an update
                // leaves them as they are.
                wanted["title"] = CannonRewardTitle;
                wanted["prompt"] = "Enter the exact PEAK player name to launch.";
                wanted["is_user_input_required"] = true;
            }

            await SendApiAsync(reward == null ? "POST" : "PATCH", reward == null ? rewards : rewards + "&id=" + reward["id"], wanted);
            status = $"{(reward == null ? "Created" : "Synced")} the '{CannonRewardTitle}' reward: {wanted["cost"]} points, {(Plugin.CannonLaunchEnabled ? "enabled" : "disabled")}.";
        }
        catch (Exception exception)
        {
            status = "Reward sync failed: " + exception.Message;
        }

        // The status is set once, after either the success or the failure branch.
        _cannonRewardStatus = status;
    }

    private async Task ListenAsync(CancellationToken cancellation)
    {
        string url = Plugin.TwitchEventSubUrl;
        // Only the first welcome subscribes. After a session_reconnect the flag stays false, and a
        // reconnect after an error sets it again, because the new session needs its own
        // subscription.
        bool subscribe = true;
        while (true)
        {
            try
            {
                using var socket = new ClientWebSocket();
                await socket.ConnectAsync(new Uri(url), cancellation);
                string sessionUrl = url;
                // Ten seconds is used until the welcome supplies Twitch's keepalive timeout.
                double keepaliveSeconds = 10;
                // The inner loop ends when a session_reconnect changes url. The old socket is then
                // disposed and the outer loop connects to the new address.
                while (url == sessionUrl)
                {
                    // ReceiveAsync throws when nothing arrives within the keepalive time, which
                    // leads to the reconnect below.
                    JObject message = await ReceiveAsync(socket, keepaliveSeconds, cancellation);
                    JToken session = message["payload"]["session"];
                    // Message types not listed here, such as keepalives, only restart the wait for
                    // the next message.
                    switch ((string)message["metadata"]["message_type"])
                    {
                        case "session_welcome":
                            keepaliveSeconds = (double)session["keepalive_timeout_seconds"];
                            if (subscribe)
                            {
                                // The subscription names this socket's session id, so
                                // notifications arrive on this connection.
                                await SendApiAsync("POST", "/eventsub/subscriptions", new JObject
                                {
                                    ["type"] = "channel.channel_points_custom_reward_redemption.add",
                                    ["version"] = "1",
                                    ["condition"] = new JObject { ["broadcaster_user_id"] = _broadcasterId },
                                    ["transport"] = new JObject { ["method"] = "websocket", ["session_id"] = session["id"] }
                                });
                                subscribe = false;
                            }

                            SetState(cancellation, TwitchConnectionState.Connected, "Connected to Twitch; listening for Channel Points redemptions.");
                            break;
                        case "notification":
                            TakeRedemption(message["payload"]["event"]);
                            break;
                        case "session_reconnect":
                            url = (string)session["reconnect_url"];
                            break;
                    }
                }
            }
            catch (Exception exception) when (!cancellation.IsCancellationRequested)
            {
                SetState(cancellation, TwitchConnectionState.Reconnecting, $"Lost the Twitch EventSub link ({exception.Message}); reconnecting...");
                url = Plugin.TwitchEventSubUrl;
                subscribe = true;
                // Cancelling during this delay throws out of the loop.
                await Task.Delay(2000, cancellation);
            }
        }
    }

    private static async Task<JObject> ReceiveAsync(ClientWebSocket socket, double keepaliveSeconds, CancellationToken cancellation)
    {
        // The linked token fires either on disconnect or when the silence lasts longer than the
        // keepalive time.
        using var silence = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The timer covers the whole message, including all of its frames.
        silence.CancelAfter(TimeSpan.FromSeconds(keepaliveSeconds));
        var buffer = new ArraySegment<byte>(new byte[8192]);
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, silence.Token);
            // A close frame throws instead of writing. Data frames are appended until
            // EndOfMessage, so messages larger than the buffer are joined.
            message.Write(buffer.Array, 0, result.MessageType == WebSocketMessageType.Close ? throw new WebSocketException("Twitch closed the session.") : result.Count);
        }
        while (!result.EndOfMessage);

        return JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
    }

    private void TakeRedemption(JToken redemption)
    {
        string viewer = (string)redemption["user_name"];
        string title = (string)redemption["reward"]["title"];
        // A missing input becomes an empty string, and surrounding spaces are dropped before the
        // name is matched.
        string input = ((string)redemption["user_input"] ?? string.Empty).Trim();
        // Every redemption shows as the last one, including those for other rewards.
        _lastRedemption = $"{viewer} redeemed '{title}': {input}";

        if (title == CannonRewardTitle)
        {
            _redemptions.Enqueue(new CannonLaunchRedemption
            {
                Viewer = viewer,
                PlayerName = input,
                RewardId = (string)redemption["reward"]["id"],
                RedemptionId = (string)redemption["id"]
            });
        }
    }

    private void SetState(CancellationToken cancellation, TwitchConnectionState state, string status)
    {
        lock (_gate)
        {
            // A cancelled session cannot change the state or status shown by Snapshot.
            if (!cancellation.IsCancellationRequested)
            {
                _state = state;
                _status = status;
            }
        }
    }
}

/*
 * Sends every request as a JSON POST to one endpoint under the configured site URL, with an
 * "action" field in the body naming the operation, and all public methods go through PostAsync.
 * PostAsync parses each reply and throws WebsiteException, carrying the reply's "error" text and
 * HTTP status, when the status is not a success or "ok" is missing or false. LoginAsync must run
 * first, because it stores the device token that every authorized call sends as a Bearer header.
 * CreateCompanyAsync then writes the chosen company into the shared HostSettings and saves them.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace TalneNia.Host;

/// <summary>
/// Talks to the website's REST API. Bearer-token auth.
/// </summary>
public sealed class WebsiteApi
{
    private readonly HostSettings _settings;
    /// <summary>
    /// A single client serves all calls from this instance, and each request is bounded by the
    /// 30-second timeout.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public WebsiteApi(HostSettings settings) => _settings = settings;

    private async Task<JsonElement> PostAsync(object body, bool authorized)
    {
        // Trimming the trailing '/' keeps a SiteUrl ending in a slash from producing a doubled
        // slash before the path.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            _settings.SiteUrl.TrimEnd('/') + "/api/talnenia.php")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        // Only the login call passes false and goes out without the token, since it is the call
        // that obtains one.
        if (authorized) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.Token);

        using var response = await _http.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();
        JsonElement root;
        // Clone copies the root out of the document so it stays usable after the using disposes
        // it. A reply that is not JSON becomes a WebsiteException that still carries the HTTP
        // status.
        try { using var doc = JsonDocument.Parse(raw); root = doc.RootElement.Clone(); }
        catch (JsonException) { throw new WebsiteException("The website did not answer as expected.", (int)response.StatusCode); }

        if (!response.IsSuccessStatusCode || !root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            // When "error" is absent or JSON null, the generic "Request failed." message is used
            // instead.
            var error = root.TryGetProperty("error", out var e) ? e.GetString() ?? "Request failed." : "Request failed.";
            throw new WebsiteException(error, (int)response.StatusCode);
        }
        return root;
    }

    /// <summary>Verify an account login and get a device token for the host.</summary>
    public async Task LoginAsync(string email, string password)
    {
        var r = await PostAsync(new { action = "login", email, password, device_name = _settings.DeviceName, kind = "host", public_key = _settings.PublicKey }, false);
        // GetProperty throws KeyNotFoundException if the reply lacks any of these fields.
        _settings.DeviceId = r.GetProperty("device_id").GetInt64();
        _settings.UserId = r.GetProperty("user_id").GetInt64();
        _settings.UserName = r.GetProperty("user_name").GetString() ?? "";
        _settings.SetToken(r.GetProperty("device_token").GetString());
    }

    /// <summary>Get-or-create a company and make sure it's hosted on this device.</summary>
    public async Task CreateCompanyAsync(string name)
    {
        // Check what the account already has before creating a duplicate.
        var companies = await PostAsync(new { action = "companies" }, true);
        JsonElement? match = null;
        foreach (var c in companies.GetProperty("companies").EnumerateArray())
        {
            // Only companies the account owns are matched, names compare case-insensitively so
            // "Acme" matches "ACME", and the first match wins.
            if (c.GetProperty("role").GetString() == "owner"
                && string.Equals(c.GetProperty("name").GetString(), name, StringComparison.OrdinalIgnoreCase))
            {
                match = c; break;
            }
        }

        // This pattern is true only when the loop found a company, because match stays null
        // otherwise.
        if (match is { ValueKind: JsonValueKind.Object } existing)
        {
            var id = existing.GetProperty("id").GetInt64();
            // A 409 is replaced with an explanatory message, and any other failure propagates
            // unchanged.
            try { await PostAsync(new { action = "host_claim", company_id = id }, true); }
            catch (WebsiteException ex) when (ex.Status == 409)
            {
                throw new WebsiteException("That company already has a host on another PC (or another copy of the host program). Move it from the company's page on the website, or use a different name for a new company.", 409);
            }
            // The heartbeat runs only after a successful claim. Settings change only after both
            // calls succeed, so a failure leaves them untouched.
            await PostAsync(new { action = "heartbeat", host_port = _settings.Port }, true);
            _settings.CompanyId = id;
            _settings.CompanyName = existing.GetProperty("name").GetString() ?? name;
        }
        else
        {
            // The port travels with the create request, so this branch sends no separate
            // heartbeat.
            var result = await PostAsync(new { action = "company_create", name, host_port = _settings.Port }, true);
            _settings.CompanyId = result.GetProperty("company").GetProperty("id").GetInt64();
            _settings.CompanyName = result.GetProperty("company").GetProperty("name").GetString() ?? name;
        }
        _settings.Save();
    }

    /// <summary>Create an invite code others can use to join. Returns the code.</summary>
    public async Task<string?> InviteAsync(string role = "member", int days = 7, int uses = 1)
    {
        // With the defaults the request carries role "member", days 7 and uses 1, and the returned
        // code is null if the reply holds JSON null.
        var r = await PostAsync(new { action = "invite_create", role, days, uses }, true);
        return r.GetProperty("code").GetString();
    }

    /// <summary>Send a heartbeat with the host's LAN addresses.</summary>
    public async Task<JsonElement> HeartbeatAsync(IEnumerable<string> lanHosts)
        => await PostAsync(new
        {
            action = "heartbeat",
            lan_hosts = lanHosts,
            host_port = _settings.Port,
            public_host = string.IsNullOrWhiteSpace(_settings.PublicAddress) ? null : _settings.PublicAddress.Trim(),
        }, true);

    /// <summary>Generic call for other website actions. Returns the full ok-envelope.</summary>
    public Task<JsonElement> CallAsync(object body) => PostAsync(body, true);

    /// <summary>The current company's members.</summary>
    public Task<JsonElement> MembersAsync() => PostAsync(new { action = "members" }, true);

    /// <summary>Change a member's role.</summary>
    public Task<JsonElement> SetRoleAsync(long userId, string role) => PostAsync(new { action = "member_role", user_id = userId, role }, true);

    /// <summary>Remove a member from the current company.</summary>
    public Task<JsonElement> RemoveMemberAsync(long userId) => PostAsync(new { action = "member_remove", user_id = userId }, true);
}

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace TalneNia.Core;

/// <summary>One company the account (or this client) belongs to, and the host assigned for it. Host may be null when the
/// company has no host yet.</summary>
public sealed record CompanyInfo(long Id, string Name, string Role, HostInfo? Host);

/// <summary>Account app's client of the website API (talnenia.php). Login → token to drive remote-host sessions.</summary>
public sealed class WebsiteClient
{
    private readonly string _site;
    public string? Token { get; set; }
    public long DeviceId { get; private set; }
    public long UserId { get; private set; }
    public string UserName { get; private set; } = "";
    /// <summary>
    /// A request that runs past 30 seconds surfaces from SendAsync as TaskCanceledException, not
    /// WebsiteException.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public WebsiteClient(string siteUrl, string? token = null)
    { _site = siteUrl.TrimEnd('/'); Token = token; }

    private async Task<JsonElement> PostAsync(object body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _site + "/api/talnenia.php")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        // With no token, no Authorization header is sent. A token that is already set is also sent
        // with the login call.
        if (Token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        using var resp = await _http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        JsonElement root;
        // The body is parsed before the status is checked, so a JSON error message on a failed
        // status still reaches the caller. A non-JSON body gives the generic message instead.
        // Clone keeps the element usable independently of the parsed document.
        try { root = JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { throw new WebsiteException("The website did not answer as expected.", (int)resp.StatusCode); }
        // Success needs both a 2xx status and "ok": true, and a missing "ok" counts as failure. A
        // non-boolean "ok" or a root that is not an object throws InvalidOperationException
        // instead.
        if (!resp.IsSuccessStatusCode || !root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            // A missing or null "error" falls back to "Request failed.", and the HTTP status is
            // carried with the exception.
            var msg = root.TryGetProperty("error", out var e) ? e.GetString() ?? "Request failed." : "Request failed.";
            throw new WebsiteException(msg, (int)resp.StatusCode);
        }
        return root;
    }

    /// <summary>Logs in and, in the same call, registers (or updates) the device under the account — with its public key —
    /// and returns the token.</summary>
    public async Task LoginAsync(string email, string password, string kind, string deviceName, string publicKey)
    {
        // Anonymous-type member names become the JSON keys exactly as written, which is why the
        // snake_case names are spelled out here.
        var d = await PostAsync(new { action = "login", email, password, device_name = deviceName, kind, public_key = publicKey });
        // Token is replaced first, and every later call sends it. If a field below is missing,
        // KeyNotFoundException is thrown with Token already changed.
        Token = d.GetProperty("device_token").GetString();
        DeviceId = d.GetProperty("device_id").GetInt64();
        UserId = d.GetProperty("user_id").GetInt64();
        UserName = d.GetProperty("user_name").GetString() ?? "";
    }

    /// <summary>Uses a share/invite code to join a company.</summary>
    public async Task<CompanyInfo> JoinAsync(string code)
    {
        // The role is read from the top level, not from "company", and the joined company carries
        // no host.
        var d = await PostAsync(new { action = "join", code });
        return new CompanyInfo(d.GetProperty("company").GetProperty("id").GetInt64(),
            d.GetProperty("company").GetProperty("name").GetString() ?? "", d.GetProperty("role").GetString() ?? "member", null);
    }

    /// <summary>
    /// Any non-object, including JSON null, gives null. "lan_hosts" must be an array of strings. A
    /// port or seen_ago that is not a number becomes null. Duplicates are parsed with the same
    /// rules, and non-object entries are dropped.
    /// </summary>
    private static HostInfo? ParseHost(JsonElement h) => h.ValueKind == JsonValueKind.Object ? new HostInfo(
        h.GetProperty("device_id").GetInt64(),
        h.GetProperty("name").GetString() ?? "",
        h.GetProperty("public_key").GetString() ?? "",
        h.TryGetProperty("host_port", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : null,
        h.GetProperty("lan_hosts").EnumerateArray().Select(x => x.GetString()!).ToList(),
        h.TryGetProperty("last_ip", out var l) ? l.GetString() : null,
        h.TryGetProperty("seen_ago", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : null,
        h.TryGetProperty("public_host", out var ph) && ph.ValueKind == JsonValueKind.String ? ph.GetString() : null,
        h.TryGetProperty("duplicates", out var d) && d.ValueKind == JsonValueKind.Array
            ? d.EnumerateArray().Select(ParseHost).Where(x => x is not null).Select(x => x!).ToList()
            : new List<HostInfo>()) : null;

    /// <summary>Sends a heartbeat and returns all of the account's companies, each with its host.
    /// Reads the current and the legacy single-company response shape.</summary>
    public async Task<List<CompanyInfo>> HeartbeatAllAsync()
    {
        var d = await PostAsync(new { action = "heartbeat" });
        // In the current shape, each company in the array carries its own role and host. An empty
        // array returns an empty list without trying the legacy shape.
        if (d.TryGetProperty("companies", out var arr) && arr.ValueKind == JsonValueKind.Array)
            return arr.EnumerateArray().Select(c => new CompanyInfo(c.GetProperty("id").GetInt64(),
                c.GetProperty("name").GetString() ?? "", c.GetProperty("role").GetString() ?? "member",
                c.TryGetProperty("host", out var h) ? ParseHost(h) : null)).ToList();
        // In the legacy shape, the role and host sit beside "company" at the top level.
        if (d.TryGetProperty("company", out var co) && co.ValueKind != JsonValueKind.Null)
            return [new CompanyInfo(co.GetProperty("id").GetInt64(), co.GetProperty("name").GetString() ?? "", d.GetProperty("role").GetString() ?? "member",
                d.TryGetProperty("host", out var h) ? ParseHost(h) : null)];
        // A missing or null "company" means the account has no companies.
        return [];
    }

    /// <summary>The account's first company (single-company callers).</summary>
    public async Task<CompanyInfo?> HeartbeatAsync() => (await HeartbeatAllAsync()).FirstOrDefault();

    /// <summary>Creates an invite code with the given role and number of uses, redeemable with <see cref="JoinAsync"/>.</summary>
    public async Task<string?> InviteAsync(string role = "member", int uses = 1, long? companyId = null)
    {
        // A null companyId is sent as JSON null, not omitted.
        var d = await PostAsync(new { action = "invite_create", role, uses, company_id = companyId });
        return d.GetProperty("code").GetString();
    }

    /// <summary>Generic call for other website actions. Returns the full ok-envelope.</summary>
    public Task<JsonElement> CallAsync(object body) => PostAsync(body);

    // ---- Company management and current member ----
    public Task<JsonElement> MembersAsync(long? companyId = null) => PostAsync(new { action = "members", company_id = companyId });
    public Task<JsonElement> RemoveMemberAsync(long userId, long? companyId = null) => PostAsync(new { action = "member_remove", user_id = userId, company_id = companyId });
    public Task<JsonElement> SetRoleAsync(long userId, string role, long? companyId = null) => PostAsync(new { action = "member_role", user_id = userId, role, company_id = companyId });
    public Task<JsonElement> LeaveAsync(long? companyId = null) => PostAsync(new { action = "leave", company_id = companyId });

    // ---- Duplicates: extra instances of this same device, behind the same host address ----
    /// <summary>Generates a short-lived code to attach a new instance.</summary>
    public async Task<(string? Code, int ExpiresInMinutes)> DuplicateCodeAsync(string role, long? companyId = null)
    {
        var d = await PostAsync(new { action = "duplicate_code", role, company_id = companyId });
        return (d.GetProperty("code").GetString(), d.GetProperty("expires_in_minutes").GetInt32());
    }
    /// <summary>Joins this device as an extra instance of an existing host, using its code.</summary>
    public Task<JsonElement> DuplicateJoinAsync(string code) => PostAsync(new { action = "duplicate_join", code });
    public Task<JsonElement> DuplicateListAsync(long? companyId = null) => PostAsync(new { action = "duplicate_list", company_id = companyId });
    /// <summary>
    /// The response envelope is discarded, but a failure still faults the returned task.
    /// </summary>
    public Task DuplicateRemoveAsync(long deviceId, long? companyId = null) => PostAsync(new { action = "duplicate_remove", device_id = deviceId, company_id = companyId });
    public Task DuplicatePromoteAsync(long deviceId, long? companyId = null) => PostAsync(new { action = "duplicate_promote", device_id = deviceId, company_id = companyId });

    // ---- Meetings: a meeting share with gate = a host asking before letting the visitor in ----
    /// <summary>Creates a meeting share valid for the given days, with optional capacity.</summary>
    public Task<JsonElement> MeetingCreateAsync(string title, int days = 1, int? maxUses = null, long? companyId = null)
        => PostAsync(new { action = "meeting_create", title, days, max_uses = maxUses, company_id = companyId });
    public Task<JsonElement> MeetingListAsync(long? companyId = null) => PostAsync(new { action = "meeting_list", company_id = companyId });
    public Task MeetingRevokeAsync(string code, long? companyId = null) => PostAsync(new { action = "meeting_revoke", code, company_id = companyId });
    /// <summary>Visitors waiting to be confirmed by a host.</summary>
    public Task<JsonElement> MeetingWaitingAsync(long? companyId = null) => PostAsync(new { action = "meeting_waiting", company_id = companyId });
    /// <summary>Decides whether to let a waiting visitor in.</summary>
    public Task MeetingAdmitAsync(long guestId, bool allow, long? companyId = null) => PostAsync(new { action = "meeting_admit", guest_id = guestId, allow, company_id = companyId });
}

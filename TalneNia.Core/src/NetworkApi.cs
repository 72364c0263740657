using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalneNia.Core;

/// <summary>An invitation waiting on the member.</summary>
public sealed record InvitationInfo(
    long InviteId, long CompanyId, string CompanyName, string Role, string InvitedBy
);

/// <summary>A company the account has a standing in, with its join rule and whether its host is up.</summary>
public sealed record CompanyListing(
    long Id, string Name, string Role, string JoinRule, int Members, bool HasHost, int? HostSeenAgo
);

/// <summary>A company anyone can join, shown in search.</summary>
public sealed record OpenCompany(
    long Id, string Name, int Members, bool HasHost, bool Joined, bool Verified = false
);

/// <summary>A person on the member's contact list and what it currently stands at.</summary>
public sealed record ContactInfo(long UserId, string Name, string Status);

/// <summary>A person found by e-mail, not yet asked.</summary>
public sealed record FoundPerson(long UserId, string Name);

/// <summary>
/// Company, invitation and contact calls to the website.
/// </summary>
public sealed class NetworkApi
{
    private readonly WebsiteClient site;
    public NetworkApi(WebsiteClient site) => this.site = site;

    /// <summary>Every company the account has any standing in.</summary>
    public async Task<List<CompanyListing>> CompaniesAsync()
    {
        var r = await site.CallAsync(new { action = "companies" });
        // Required fields throw KeyNotFoundException when absent. A JSON null name, role or join
        // rule falls back to "", "member" or "invite". host_seen_ago stays null unless it is a
        // number, so absent and null both mean no value.
        return r.GetProperty("companies").EnumerateArray().Select(c => new CompanyListing(
            c.GetProperty("id").GetInt64(),
            c.GetProperty("name").GetString() ?? "",
            c.GetProperty("role").GetString() ?? "member",
            c.GetProperty("join_rule").GetString() ?? "invite",
            c.GetProperty("members").GetInt32(),
            c.GetProperty("has_host").GetBoolean(),
            c.TryGetProperty("host_seen_ago", out var sa) && sa.ValueKind == JsonValueKind.Number
                ? sa.GetInt32() : null)).ToList();
    }

    /// <summary>
    /// Start a company. Open makes it visible to anyone who looks; otherwise
    /// it is joined by invitation.
    /// </summary>
    public async Task<long> RegisterAsync(string name, bool open = false)
    {
        // The bool maps to the same "open" or "invite" strings SetRuleAsync sends, and the new id
        // is read from company.id.
        var r = await site.CallAsync(new { action = "company_register", name, join_rule = open ? "open" : "invite" });
        return r.GetProperty("company").GetProperty("id").GetInt64();
    }

    /// <summary>Set a company's join rule, "open" or "invite".</summary>
    public Task SetRuleAsync(long companyId, bool open) =>
        site.CallAsync(new { action = "company_rule", company_id = companyId, rule = open ? "open" : "invite" });

    /// <summary>Leave a company.</summary>
    public Task LeaveAsync(long companyId) => site.CallAsync(new { action = "leave", company_id = companyId });

    /// <summary>Every invitation the account has not answered yet.</summary>
    public async Task<List<InvitationInfo>> InvitationsAsync()
    {
        var r = await site.CallAsync(new { action = "invitations" });
        // Company id and name come from a nested company object, unlike the flat fields of the
        // other lists.
        return r.GetProperty("invitations").EnumerateArray().Select(i => new InvitationInfo(
            i.GetProperty("invite_id").GetInt64(),
            i.GetProperty("company").GetProperty("id").GetInt64(),
            i.GetProperty("company").GetProperty("name").GetString() ?? "",
            i.GetProperty("role").GetString() ?? "member",
            i.GetProperty("invited_by").GetString() ?? "")).ToList();
    }

    /// <summary>Say yes or no to an invitation.</summary>
    public Task AnswerInvitationAsync(long inviteId, bool accept) =>
        site.CallAsync(new { action = accept ? "invite_accept" : "invite_decline", invite_id = inviteId });

    /// <summary>Every company anyone may join, filtered by the given text.</summary>
    public async Task<List<OpenCompany>> BrowseAsync(string query = null)
    {
        // A null query is sent as an empty string, so the field is always present in the call.
        var r = await site.CallAsync(new { action = "company_browse", query = query ?? "" });
        // Verified is true only for a literal JSON true. A missing field, false, null or the
        // string "true" all give false, matching the record default.
        return r.GetProperty("companies").EnumerateArray().Select(c => new OpenCompany(
            c.GetProperty("id").GetInt64(),
            c.GetProperty("name").GetString() ?? "",
            c.GetProperty("members").GetInt32(),
            c.GetProperty("has_host").GetBoolean(),
            c.GetProperty("joined").GetBoolean(),
            c.TryGetProperty("verified", out var v) && v.ValueKind == JsonValueKind.True)).ToList();
    }

    /// <summary>Join a company that opened itself.</summary>
    public Task JoinOpenAsync(long companyId) => site.CallAsync(new { action = "company_join", company_id = companyId });

    /// <summary>Report a company with a reason and optional details.</summary>
    public Task ReportCompanyAsync(long companyId, string reason, string details = "") =>
        site.CallAsync(new { action = "company_report", company_id = companyId, reason, details });

    /// <summary>Invite someone by their e-mail, "host" or "member". Returns who was asked.</summary>
    public async Task<string> InviteByEmailAsync(long companyId, string email, string role = "member")
    {
        var r = await site.CallAsync(new { action = "invite_email", company_id = companyId, email, role });
        // A null name comes back as an empty string, never null.
        return r.GetProperty("user").GetProperty("name").GetString() ?? "";
    }

    /// <summary>The member's contacts.</summary>
    public async Task<List<ContactInfo>> ContactsAsync()
    {
        var r = await site.CallAsync(new { action = "contacts" });
        return r.GetProperty("contacts").EnumerateArray().Select(c => new ContactInfo(
            c.GetProperty("user_id").GetInt64(),
            c.GetProperty("name").GetString() ?? "",
            c.GetProperty("status").GetString() ?? "")).ToList();
    }

    /// <summary>The name behind an e-mail, if the address is a member at all.</summary>
    public async Task<(long userId, string name)?> FindByEmailAsync(string email)
    {
        var r = await site.CallAsync(new { action = "user_find", email });
        // Null unless found is exactly true and user is an object. Once both hold, user_id and
        // name are required, and a missing one throws.
        return r.TryGetProperty("found", out var f) && f.ValueKind == JsonValueKind.True
               && r.TryGetProperty("user", out var u) && u.ValueKind == JsonValueKind.Object
            ? (u.GetProperty("user_id").GetInt64(), u.GetProperty("name").GetString() ?? "")
            : null;
    }

    /// <summary>Ask for contact; returns "pending", or "active" if they had asked first.</summary>
    public async Task<string> AskContactAsync(string email)
    {
        var r = await site.CallAsync(new { action = "contact_request", email });
        // A null status reads as "pending", the state a fresh request starts in.
        return r.GetProperty("status").GetString() ?? "pending";
    }

    /// <summary>
    /// These return the call's task without awaiting it, so a refusal surfaces only where the
    /// caller awaits.
    /// </summary>
    public Task AcceptContactAsync(long userId) => site.CallAsync(new { action = "contact_accept", user_id = userId });
    public Task RemoveContactAsync(long userId) => site.CallAsync(new { action = "contact_remove", user_id = userId });
    public Task BlockContactAsync(long userId) => site.CallAsync(new { action = "contact_block", user_id = userId });
    public Task UnblockContactAsync(long userId) => site.CallAsync(new { action = "contact_unblock", user_id = userId });
}

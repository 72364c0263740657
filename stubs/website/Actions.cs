// Stand-in for the company website: its actions, one method each.
using System.Security.Cryptography;

namespace TalneNia.Website;

public sealed partial class State
{
    private object? Do(string action, Call c) => action switch
    {
        "login" => Login(c),
        "heartbeat" => Heartbeat(c),
        "companies" => Companies(c),
        "company_register" => Register(c),
        "company_create" => Create(c),
        "host_claim" => Claim(c),
        "company_rule" => Rule(c),
        "leave" => Leave(c),
        "company_browse" => Browse(c),
        "company_join" => JoinOpen(c),
        "company_report" => ReportCompany(c),
        "invite_create" => InviteCreate(c),
        "join" => Join(c),
        "invite_email" => InviteEmail(c),
        "invitations" => Invitations(c),
        "invite_accept" => AnswerInvitation(c, true),
        "invite_decline" => AnswerInvitation(c, false),
        "members" => Members(c),
        "member_role" => MemberRole(c),
        "member_remove" => MemberRemove(c),
        "contacts" => Contacts(c),
        "user_find" => UserFind(c),
        "contact_request" => ContactRequest(c),
        "contact_accept" => ContactAccept(c),
        "contact_remove" => ContactRemove(c),
        "contact_block" => ContactBlock(c),
        "contact_unblock" => ContactUnblock(c),
        "x_peers" => Peers(c),
        "x_send" => Send(c),
        "x_pull" => Pull(c),
        "rtc_offer" => Offer(c),
        "rtc_poll" => Poll(c),
        "rtc_answer" => Answer(c),
        "rtc_answer_get" => AnswerGet(c),
        "rtc_candidate" => AddCandidate(c),
        "rtc_candidates" => Candidates(c),
        "rtc_close" => Close(c),
        "meeting_create" => MeetingCreate(c),
        "meeting_list" => MeetingList(c),
        "meeting_revoke" => MeetingRevoke(c),
        "meeting_waiting" => MeetingWaiting(c),
        "meeting_admit" => MeetingAdmit(c),
        "meeting_knock" => MeetingKnock(c),
        "duplicate_code" => DuplicateCode(c),
        "duplicate_join" => DuplicateJoin(c),
        "duplicate_list" => DuplicateList(c),
        "duplicate_remove" => DuplicateRemove(c),
        "duplicate_promote" => DuplicatePromote(c),
        _ => throw new Refused(400, "Unknown action."),
    };

    // ---- Account and companies ----

    /// <summary>Checks the password, then registers the device (or the same key's device again) with a new token.</summary>
    private object Login(Call c)
    {
        var account = AccountBy(c.Text("email")) is { } a && a.Password == c.Text("password")
            ? a : throw new Refused(401, "Wrong e-mail or password.");
        var key = c.Text("public_key");
        var d = _devices.FirstOrDefault(x => x.PublicKey == key);
        if (d is null) _devices.Add(d = new Device { Id = NextId(), PublicKey = key });
        // A key that signs in under another account leaves what it hosted for the old one.
        if (d.User != account.Id) Detach(d);
        d.User = account.Id;
        d.Kind = c.Text("kind");
        d.Name = c.Text("device_name");
        d.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        d.LastIp = c.Ip;
        return new { device_token = d.Token, device_id = d.Id, user_id = account.Id, user_name = account.Name };
    }

    /// <summary>A client gets its companies with their hosts; a host reports its addresses and gets the admitted visitors.</summary>
    private object Heartbeat(Call c)
    {
        var d = c.Me;
        d.Seen = DateTime.UtcNow;
        d.LastIp = c.Ip;
        if (d.Kind != "host")
            return new
            {
                companies = _members.Where(m => m.User == d.User).Select(m => Co(m.Company))
                    .Select(co => new { id = co.Id, name = co.Name, role = MemberOf(co.Id, d.User)!.Role, host = HostOf(co) }),
            };
        if (c.Body.TryGetProperty("lan_hosts", out var lan)) d.LanHosts = lan.EnumerateArray().Select(x => x.GetString()!).ToList();
        if (c.OptInt("host_port") is int port) d.Port = port;
        if (c.Body.TryGetProperty("public_host", out var ph)) d.PublicHost = ph.GetString();
        // Each pass is handed over once: the host drops a pass once used, and must not get it again.
        var passes = _guests.Where(g => g.Allowed == true && !g.Handed
            && _meetings.Any(m => m.Code == g.Meeting && m.Company == d.Company)).ToList();
        passes.ForEach(g => g.Handed = true);
        return new
        {
            meeting_guests = passes.Select(g => new { ticket = g.Ticket, name = g.Name, convo = _meetings.First(m => m.Code == g.Meeting).Convo }),
        };
    }

    private object Companies(Call c) => new
    {
        companies = _members.Where(m => m.User == c.Me.User).Select(m => (m, co: Co(m.Company))).Select(x => new
        {
            id = x.co.Id, name = x.co.Name, role = x.m.Role, join_rule = x.co.JoinRule, members = Count(x.co),
            has_host = x.co.Host is not null, host_seen_ago = x.co.Host is long h ? SeenAgo(Dev(h)) : null,
        }),
    };

    private Company NewCompany(string name, string rule, long owner)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new Refused(400, "The company needs a name.");
        var co = new Company { Id = NextId(), Name = name.Trim(), JoinRule = rule };
        _companies.Add(co);
        AddMember(co.Id, owner, "owner");
        return co;
    }

    private object Register(Call c)
    {
        var co = NewCompany(c.Text("name"), c.Text("join_rule") == "open" ? "open" : "invite", c.Me.User);
        return new { company = new { id = co.Id, name = co.Name } };
    }

    /// <summary>A new company hosted by the calling host device; its account owns it.</summary>
    private object Create(Call c)
    {
        if (c.Me.Kind != "host") throw new Refused(403, "Only a host device may create a hosted company.");
        var co = NewCompany(c.Text("name"), "invite", c.Me.User);
        Attach(c.Me, co);
        if (c.OptInt("host_port") is int port) c.Me.Port = port;
        return new { company = new { id = co.Id, name = co.Name } };
    }

    private object? Claim(Call c)
    {
        if (c.Me.Kind != "host") throw new Refused(403, "Only a host device may host a company.");
        var co = Co(c.Id("company_id"));
        if (MemberOf(co.Id, c.Me.User)?.Role is not ("owner" or "admin" or "host"))
            throw new Refused(403, "Only the company's owner or an admin may do that.");
        if (co.Host is long other && other != c.Me.Id) throw new Refused(409, "Another host device holds this company.");
        Attach(c.Me, co);
        return null;
    }

    private object? Rule(Call c)
    {
        var co = Managed(c);
        var rule = c.Text("rule");
        co.JoinRule = rule is "open" or "invite" ? rule : throw new Refused(400, "The rule is open or invite.");
        return null;
    }

    private object? Leave(Call c)
    {
        Drop(CompanyOf(c), c.Me.User);
        return null;
    }

    private object Browse(Call c)
    {
        var query = c.Text("query").Trim();
        return new
        {
            companies = _companies.Where(co => co.JoinRule == "open" && co.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(co => new
                {
                    id = co.Id, name = co.Name, members = Count(co), has_host = co.Host is not null,
                    joined = MemberOf(co.Id, c.Me.User) is not null, verified = co.Verified,
                }),
        };
    }

    private object? JoinOpen(Call c)
    {
        var co = Co(c.Id("company_id"));
        if (co.JoinRule != "open") throw new Refused(403, "This company takes members by invitation only.");
        AddMember(co.Id, c.Me.User, "member");
        return null;
    }

    private object? ReportCompany(Call c)
    {
        var co = Co(c.Id("company_id"));
        _reports.Add(new Report(co.Id, c.Me.User, c.Text("reason"), c.Body.TryGetProperty("details", out var d) ? d.GetString() ?? "" : ""));
        return null;
    }

    // ---- Invites and members ----

    private object InviteCreate(Call c)
    {
        var co = Managed(c);
        var code = new Code(NewCode(), co.Id, Role(c.Text("role")), DateTime.UtcNow.AddDays(c.OptInt("days") ?? 7))
        { UsesLeft = c.OptInt("uses") ?? 1 };
        _codes.Add(code);
        return new { code = code.Text };
    }

    /// <summary>Redeems a code; someone already in the company keeps their role and the code its use.</summary>
    private object Join(Call c)
    {
        var text = c.Text("code");
        var code = _codes.FirstOrDefault(k => k.Text == text) ?? throw new Refused(404, "No such code.");
        if (code.Expires < DateTime.UtcNow) throw new Refused(410, "This code has expired.");
        if (code.UsesLeft < 1) throw new Refused(410, "This code has been used up.");
        var co = Co(code.Company);
        if (MemberOf(co.Id, c.Me.User) is null)
        {
            code.UsesLeft--;
            AddMember(co.Id, c.Me.User, code.Role);
        }
        return new { company = new { id = co.Id, name = co.Name }, role = MemberOf(co.Id, c.Me.User)!.Role };
    }

    private object InviteEmail(Call c)
    {
        var co = Managed(c);
        var who = AccountBy(c.Text("email")) ?? throw new Refused(404, "Nobody has an account with that e-mail.");
        _invitations.Add(new Invitation(NextId(), co.Id, who.Id, Role(c.Text("role")), c.Me.User));
        return new { user = new { name = who.Name } };
    }

    private object Invitations(Call c) => new
    {
        invitations = _invitations.Where(i => i.User == c.Me.User).Select(i => new
        {
            invite_id = i.Id, company = new { id = i.Company, name = Co(i.Company).Name }, role = i.Role, invited_by = User(i.By).Name,
        }),
    };

    private object? AnswerInvitation(Call c, bool accept)
    {
        var id = c.Id("invite_id");
        var invitation = _invitations.FirstOrDefault(i => i.Id == id && i.User == c.Me.User) ?? throw new Refused(404, "No such invitation.");
        _invitations.Remove(invitation);
        if (accept) AddMember(invitation.Company, invitation.User, invitation.Role);
        return null;
    }

    /// <summary>The members; a host also gets every device of theirs, to know whom to trust.</summary>
    private object Members(Call c)
    {
        var co = CompanyOf(c);
        var people = _members.Where(m => m.Company == co.Id).ToList();
        var members = people.Select(m => new { user_id = m.User, name = User(m.User).Name, role = m.Role, email = User(m.User).Email });
        if (c.Me.Kind != "host") return new { members };
        return new
        {
            members,
            devices = _devices.Where(d => people.Any(m => m.User == d.User)).Select(d => new
            {
                id = d.Id, kind = d.Kind, name = d.Name, public_key = d.PublicKey, user_id = d.User, user_name = User(d.User).Name,
            }),
        };
    }

    private object? MemberRole(Call c)
    {
        var co = Managed(c);
        var member = MemberOf(co.Id, c.Id("user_id")) ?? throw new Refused(404, "Not a member of this company.");
        member.Role = Role(c.Text("role"));
        return null;
    }

    private object? MemberRemove(Call c)
    {
        var co = Managed(c);
        var member = MemberOf(co.Id, c.Id("user_id")) ?? throw new Refused(404, "Not a member of this company.");
        Drop(co, member.User);
        return null;
    }

    // ---- Contacts and cross-company chat ----

    private string? Status(long me, long other) => _contacts.GetValueOrDefault((me, other));

    private object Contacts(Call c) => new
    {
        contacts = _contacts.Where(x => x.Key.me == c.Me.User)
            .Select(x => new { user_id = x.Key.other, name = User(x.Key.other).Name, status = x.Value }),
    };

    private object UserFind(Call c) => AccountBy(c.Text("email")) is { } a
        ? new { found = true, user = new { user_id = a.Id, name = a.Name } }
        : new { found = false };

    /// <summary>Asks for contact; asking someone who asked first accepts them.</summary>
    private object ContactRequest(Call c)
    {
        var me = c.Me.User;
        var other = (AccountBy(c.Text("email")) ?? throw new Refused(404, "Nobody has an account with that e-mail.")).Id;
        if (other == me) throw new Refused(400, "That is your own address.");
        if (Status(me, other) == "blocked" || Status(other, me) == "blocked") throw new Refused(403, "This person cannot be asked.");
        if (Status(me, other) == "incoming") _contacts[(me, other)] = _contacts[(other, me)] = "accepted";
        else if (Status(me, other) is null)
        {
            _contacts[(me, other)] = "outgoing";
            _contacts[(other, me)] = "incoming";
        }
        return new { status = Status(me, other) == "accepted" ? "accepted" : "pending" };
    }

    private object? ContactAccept(Call c)
    {
        var other = c.Id("user_id");
        if (Status(c.Me.User, other) != "incoming") throw new Refused(404, "No such request.");
        _contacts[(c.Me.User, other)] = _contacts[(other, c.Me.User)] = "accepted";
        return null;
    }

    /// <summary>Ends the contact or the request either way; the other's block stays.</summary>
    private object? ContactRemove(Call c)
    {
        var other = c.Id("user_id");
        if (!_contacts.Remove((c.Me.User, other))) throw new Refused(404, "Not a contact.");
        if (Status(other, c.Me.User) != "blocked") _contacts.Remove((other, c.Me.User));
        return null;
    }

    private object? ContactBlock(Call c)
    {
        var other = User(c.Id("user_id")).Id;
        _contacts[(c.Me.User, other)] = "blocked";
        if (Status(other, c.Me.User) != "blocked") _contacts.Remove((other, c.Me.User));
        return null;
    }

    private object? ContactUnblock(Call c)
    {
        var other = c.Id("user_id");
        if (Status(c.Me.User, other) != "blocked") throw new Refused(404, "Not blocked.");
        _contacts.Remove((c.Me.User, other));
        return null;
    }

    /// <summary>For each member of the host's company, each accepted contact in another hosted company.</summary>
    private object Peers(Call c)
    {
        var own = Hosted(c);
        return new
        {
            peers = from m in _members where m.Company == own.Id
                    from x in _contacts where x.Key.me == m.User && x.Value == "accepted" && MemberOf(own.Id, x.Key.other) is null
                    from theirs in _members where theirs.User == x.Key.other
                    let host = Co(theirs.Company).Host where host is not null
                    select new
                    {
                        member = m.User, user_id = x.Key.other, name = User(x.Key.other).Name,
                        host_public_key = Dev(host.Value).PublicKey, host_device_id = host.Value,
                    },
        };
    }

    private object? Send(Call c)
    {
        var own = Hosted(c);
        long from = c.Id("from_user"), to = c.Id("to_user");
        if (MemberOf(own.Id, from) is null || Status(from, to) != "accepted") throw new Refused(403, "These two may not write to each other.");
        if (!_members.Any(m => m.User == to && m.Company != own.Id && Co(m.Company).Host is not null))
            throw new Refused(404, "No other company's host takes mail for this person.");
        var clientId = c.Text("client_id");
        // A resend carries the same client id and is kept once.
        if (!_mail.Any(x => x.From == from && x.To == to && x.ClientId == clientId))
            _mail.Add(new Mail(NextId(), from, to, clientId, c.Text("sealed")));
        return null;
    }

    private object Pull(Call c)
    {
        var own = Hosted(c);
        var after = c.OptId("after") ?? 0;
        return new
        {
            messages = _mail.Where(x => x.Id > after && MemberOf(own.Id, x.To) is not null)
                .Select(x => new { id = x.Id, from_user = x.From, to_user = x.To, client_id = x.ClientId, @sealed = x.Sealed }),
        };
    }

    // ---- Remote access: WebRTC signalling and the relay ----

    private object Offer(Call c)
    {
        var hostId = c.Id("host_device_id");
        var host = _devices.FirstOrDefault(d => d.Id == hostId && d.Kind == "host" && d.Company is not null) ?? throw new Refused(404, "No such host.");
        if (MemberOf(host.Company!.Value, c.Me.User) is null) throw new Refused(403, "You are not a member of that company.");
        var s = new Session { Id = NextId(), Host = host.Id, Client = c.Me.Id, Sdp = c.Text("sdp"), Sig = c.Text("sig") };
        _sessions.Add(s);
        Relay.Wake(host.Id);
        return new { session = s.Id };
    }

    /// <summary>Each offer goes to its host once; the host answers it in the background. A host that
    /// asks for relays gets this site's own, with its token.</summary>
    private object Poll(Call c)
    {
        var fresh = _sessions.Where(s => s.Host == c.Me.Id && !s.Handed).ToList();
        fresh.ForEach(s => s.Handed = true);
        return new
        {
            sessions = fresh.Select(s => new { session = s.Id, device_id = s.Client, sdp = s.Sdp, sig = s.Sig }),
            relays = c.Flag("use_relays") ? new[] { new { host = Relay.Host, port = Relay.Port, pin = Relay.Pin, token = Relay.TokenFor(c.Me.Id) } } : [],
        };
    }

    private Session SessionOf(Call c)
    {
        var id = c.Id("session");
        return _sessions.FirstOrDefault(s => s.Id == id && (s.Host == c.Me.Id || s.Client == c.Me.Id)) ?? throw new Refused(404, "No such session.");
    }

    private object? Answer(Call c)
    {
        var s = SessionOf(c);
        if (s.Host != c.Me.Id) throw new Refused(403, "Only the host answers.");
        s.AnswerSdp = c.Text("sdp");
        s.AnswerSig = c.Text("sig");
        return null;
    }

    private object AnswerGet(Call c)
    {
        var s = SessionOf(c);
        return new { sdp = s.AnswerSdp, sig = s.AnswerSig };
    }

    private object? AddCandidate(Call c)
    {
        var s = SessionOf(c);
        _candidates.Add(new Candidate(NextId(), s.Id, c.Me.Id, c.Text("candidate")));
        return null;
    }

    /// <summary>The other side's candidates after the given id.</summary>
    private object Candidates(Call c)
    {
        var s = SessionOf(c);
        var after = c.OptId("after") ?? 0;
        return new
        {
            candidates = _candidates.Where(x => x.Session == s.Id && x.From != c.Me.Id && x.Id > after)
                .Select(x => new { id = x.Id, candidate = x.Text }),
        };
    }

    private object? Close(Call c)
    {
        var s = SessionOf(c);
        _sessions.Remove(s);
        _candidates.RemoveAll(x => x.Session == s.Id);
        return null;
    }

    // ---- Meetings and copies of a host ----

    private static object Show(Meeting m) => new { code = m.Code, title = m.Title, convo = m.Convo, expires = m.Expires.ToString("o") };

    private object MeetingCreate(Call c)
    {
        var co = CompanyOf(c);
        var id = NextId();
        var m = new Meeting
        {
            Code = NewCode(), Company = co.Id, Title = c.Text("title"), Convo = "m" + id,
            Expires = DateTime.UtcNow.AddDays(c.OptInt("days") ?? 1), MaxUses = c.OptInt("max_uses"),
        };
        _meetings.Add(m);
        return new { meeting = Show(m) };
    }

    private object MeetingList(Call c)
    {
        var co = CompanyOf(c);
        return new { meetings = _meetings.Where(m => m.Company == co.Id && m.Expires > DateTime.UtcNow).Select(Show) };
    }

    private object? MeetingRevoke(Call c)
    {
        var co = CompanyOf(c);
        var code = c.Text("code");
        if (_meetings.RemoveAll(m => m.Code == code && m.Company == co.Id) == 0) throw new Refused(404, "No such meeting.");
        _guests.RemoveAll(g => g.Meeting == code);
        return null;
    }

    private object MeetingWaiting(Call c)
    {
        var co = CompanyOf(c);
        return new
        {
            guests = _guests.Where(g => g.Allowed is null && _meetings.Any(m => m.Code == g.Meeting && m.Company == co.Id))
                .Select(g => new { guest_id = g.Id, name = g.Name, code = g.Meeting }),
        };
    }

    /// <summary>An admitted visitor's ticket goes to the host with its next heartbeat.</summary>
    private object? MeetingAdmit(Call c)
    {
        var co = CompanyOf(c);
        var id = c.Id("guest_id");
        var guest = _guests.FirstOrDefault(g => g.Id == id && g.Allowed is null) ?? throw new Refused(404, "Nobody is waiting under that id.");
        var meeting = _meetings.FirstOrDefault(m => m.Code == guest.Meeting && m.Company == co.Id) ?? throw new Refused(404, "Nobody is waiting under that id.");
        guest.Allowed = c.Flag("allow");
        if (guest.Allowed == true) meeting.Used++;
        return null;
    }

    /// <summary>
    /// The visitor's side: waits at the door under a new guest id. The ticket it gets now is
    /// good at the host only once a member has let the visitor in.
    /// </summary>
    private object MeetingKnock(Call c)
    {
        var code = c.Text("code");
        var m = _meetings.FirstOrDefault(x => x.Code == code) ?? throw new Refused(404, "No such meeting.");
        if (m.Expires < DateTime.UtcNow) throw new Refused(410, "This meeting has ended.");
        if (m.Used >= m.MaxUses) throw new Refused(410, "This meeting is full.");
        var g = new Guest { Id = NextId(), Meeting = m.Code, Name = c.Text("name"), Ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) };
        _guests.Add(g);
        return new { guest_id = g.Id, ticket = g.Ticket };
    }

    private object DuplicateCode(Call c)
    {
        var co = Managed(c);
        var code = new Code(NewCode(), co.Id, Role(c.Text("role")), DateTime.UtcNow.AddMinutes(30));
        _copyCodes.Add(code);
        return new { code = code.Text, expires_in_minutes = 30 };
    }

    /// <summary>The calling host device becomes a copy of the code's company, its account a member with the code's role.</summary>
    private object? DuplicateJoin(Call c)
    {
        if (c.Me.Kind != "host") throw new Refused(403, "Only a host device can be a copy.");
        var text = c.Text("code");
        var code = _copyCodes.FirstOrDefault(k => k.Text == text && k.Expires > DateTime.UtcNow) ?? throw new Refused(404, "No such code.");
        _copyCodes.Remove(code);
        var co = Co(code.Company);
        if (co.Host != c.Me.Id)
        {
            Detach(c.Me);
            co.Copies.Add(c.Me.Id);
            c.Me.Company = co.Id;
        }
        AddMember(co.Id, c.Me.User, code.Role);
        return null;
    }

    private object DuplicateList(Call c)
    {
        var co = CompanyOf(c);
        return new { duplicates = co.Copies.Select(id => HostObject(Dev(id), null)) };
    }

    private object? DuplicateRemove(Call c)
    {
        var co = Managed(c);
        var id = c.Id("device_id");
        if (!co.Copies.Remove(id)) throw new Refused(404, "No such copy.");
        Dev(id).Company = null;
        return null;
    }

    /// <summary>The copy becomes the company's host, and the host a copy.</summary>
    private object? DuplicatePromote(Call c)
    {
        var co = Managed(c);
        var id = c.Id("device_id");
        if (!co.Copies.Remove(id)) throw new Refused(404, "No such copy.");
        if (co.Host is long main) co.Copies.Add(main);
        co.Host = id;
        return null;
    }
}

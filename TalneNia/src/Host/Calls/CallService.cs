using System.Collections.Concurrent;
using System.Text.Json;
using TalneNia.Engine;
namespace TalneNia.Host.Calls;
/// <summary>
/// Room, guest and decline sets are plain HashSets, so every read or write of their contents goes
/// through _gate.
/// </summary>
public sealed class CallService
{
    public const int MaxPeople = 6;
    private readonly ChatService _chat;
    private readonly Roster _roster;
    private readonly ConcurrentDictionary<string, HashSet<long>> _rooms = new(), _guests = new();
    private readonly ConcurrentDictionary<string, bool> _video = new();
    private readonly ConcurrentDictionary<string, string> _callChat = new();
    private readonly ConcurrentDictionary<long, string> _guestNames = new();
    private readonly object _gate = new();
    public CallService(ChatService chat, Roster roster)
    {
        _chat = chat;
        _roster = roster;
    }
    public Func<long, List<long>, string?>? MakeCallChat { get; set; }
    public Action<string, long, List<long>, bool>? Ring { get; set; }
    public Action<string, List<long>>? RingEnded { get; set; }
    private readonly ConcurrentDictionary<string, HashSet<long>> _declined = new();
    public bool CanJoin(string convo, long user)
    {
        // Ids starting with 'm' admit anyone the roster knows. Other conversations admit their
        // stored participants. Either kind also admits guests listed for that conversation.
        if (convo.StartsWith('m')) return _roster.Get(user) != null ||
            (_guests.TryGetValue(convo, out var mg) && mg.Contains(user));
        return _chat.Store.Participants(convo).Contains(user) ||
            (_guests.TryGetValue(convo, out var g) && g.Contains(user));
    }
    public string? Route { get; set; }
    public TurnServer? Turn { get; set; }
    public List<string>? IceServers { get; set; }
    public void AllowGuest(string convo, long guestId, string name)
    {
        _guestNames[guestId] = name;
        lock (_gate) _guests.GetOrAdd(convo, _ => new()).Add(guestId);
    }
    public string NameOf(long user) => _guestNames.TryGetValue(user, out var g) ? g : _roster.Get(user)?.Name ?? "Someone";
    private List<long> Audience(string convo)
    {
        var who = _chat.Store.Participants(convo);
        // The guest set is copied under _gate because Invite and AllowGuest add to it. Distinct
        // keeps a guest who is also a participant from being counted twice.
        if (_guests.TryGetValue(convo, out var g)) lock (_gate) who = who.Concat(g).Distinct().ToList();
        return who;
    }
    public string? ChatOf(string convo) =>
        convo == ChatStore.Family || convo.StartsWith('g') ? convo : _callChat.TryGetValue(convo, out var c) ? c : null;
    public List<long> Members(string convo)
    {
        lock (_gate) return _rooms.TryGetValue(convo, out var m) ? m.ToList() : new List<long>();
    }
    public bool IsVideo(string convo) => _video.TryGetValue(convo, out var v) && v;
    /// <summary>Join a call. Returns the others already in it, or null when it's full.</summary>
    public List<long>? Join(string convo, long user, bool video = true)
    {
        bool fresh;
        List<long> others;
        lock (_gate)
        {
            var room = _rooms.GetOrAdd(convo, _ => new());
            fresh = room.Count == 0;
            // The first joiner resets state left over from an earlier call: video flag, declines,
            // guests and call chat.
            if (room.Count == 0) { _video[convo] = video; _declined.TryRemove(convo, out _); _guests.TryRemove(convo, out _); _callChat.TryRemove(convo, out _); }
            // Members who went offline without leaving lose their seat, so they don't count toward
            // the cap.
            room.RemoveWhere(u => u != user && !_chat.IsOnline(u));
            // Someone already in the room may rejoin at capacity. With six others present, a new
            // user gets null.
            if (!room.Contains(user) && room.Count >= MaxPeople) return null;
            others = room.Where(u => u != user).ToList();
            room.Add(user);
        }
        // Announcing and ringing happen after the lock is released, so callbacks never run while
        // holding _gate.
        Announce(convo);
        // Only the joiner who opens the call rings the audience.
        if (fresh) Ring?.Invoke(convo, user, Audience(convo).Where(u => u != user).ToList(), IsVideo(convo));
        return others;
    }
    /// <summary>Adds to a room without announcing or ringing; refuses a room at capacity.</summary>
    public bool JoinForTest(string convo, long user)
    {
        lock (_gate)
        {
            var room = _rooms.GetOrAdd(convo, _ => new());
            if (!room.Contains(user) && room.Count >= MaxPeople) return false;
            room.Add(user);
            return true;
        }
    }
    public void Leave(string convo, long user)
    {
        List<long>? notify = null;
        lock (_gate)
        {
            if (!_rooms.TryGetValue(convo, out var room) || !room.Remove(user)) return;
            // The whole ring goes away exactly once, when the last one leaves -- not once per leaver.
            if (room.Count == 0) { notify = Audience(convo).ToList(); _rooms.TryRemove(convo, out _); _video.TryRemove(convo, out _); _declined.TryRemove(convo, out _); _guests.TryRemove(convo, out _); _callChat.TryRemove(convo, out _); }
        }
        Announce(convo);
        if (notify is not null) RingEnded?.Invoke(convo, notify);
    }
    /// <summary>Refuse a call that is still ringing. Those in the call are told only when everyone not in it
    /// has refused.</summary>
    public void Decline(string convo, long user)
    {
        List<long> room;
        lock (_gate)
        {
            if (!_rooms.TryGetValue(convo, out var r) || r.Contains(user)) return;
            var declined = _declined.GetOrAdd(convo, _ => new());
            declined.Add(user);
            // Example: audience {1,2,3}, room {1}. A decline from 2 waits; a decline from 3
            // notifies 1.
            if (!Audience(convo).Where(p => !r.Contains(p)).All(declined.Contains)) return;
            room = r.ToList();
        }
        // The name comes only from the roster, so a guest appears as "Someone".
        var name = _roster.Get(user)?.Name ?? "Someone";
        foreach (var p in room) _chat.PublishTo(p, "call_declined", new { convo, name });
    }

    /// <summary>Adds people to an open call and rings them. Once more than two people are involved and the call
    /// has no chat yet, a call chat is made for it.</summary>
    public (List<long> ringing, string? chat) Invite(string convo, long by, IEnumerable<long> users)
    {
        var ringing = new List<long>();
        lock (_gate)
        {
            if (!_rooms.TryGetValue(convo, out var room) || !room.Contains(by))
                throw new InvalidOperationException("You are not in this call.");
            foreach (var u in users.Distinct())
            {
                if (room.Contains(u) || _roster.Get(u) == null) continue;
                // Invitees outside the conversation become guests, so CanJoin and Audience include
                // them.
                if (!_chat.Store.Participants(convo).Contains(u)) _guests.GetOrAdd(convo, _ => new()).Add(u);
                _declined.GetValueOrDefault(convo)?.Remove(u);   // a fresh ring, not the old decline holding it
                ringing.Add(u);
            }
        }
        var everyone = Members(convo).Concat(Audience(convo)).Distinct().ToList();
        // Example: a two-person call plus one invite makes three people, so a call chat is
        // created. Checked and made under _gate, so two invites at once make one chat.
        lock (_gate)
            if (ChatOf(convo) == null && everyone.Count > 2 && MakeCallChat != null)
            {
                var made = MakeCallChat(by, everyone);
                if (made != null) _callChat[convo] = made;
            }
        Announce(convo);
        if (ringing.Count > 0) Ring?.Invoke(convo, by, ringing.ToList(), IsVideo(convo));
        var chat = ChatOf(convo);
        // Everyone is sent the chat on every invite, not just when it is first made.
        if (chat != null) foreach (var p in everyone) _chat.PublishTo(p, "call_chat", new { convo, chat });
        return (ringing, chat);
    }
    /// <summary>Relay a call signal between two people in the room. Private handshake signals ("pv-") need only
    /// one of them in the room, as long as both may join the conversation.</summary>
    public bool Signal(string convo, long from, long to, JsonElement data)
    {
        var type = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("t", out var t) &&
            t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        // Data that is not an object, or has no string "t", follows the stricter both-in-room
        // rule.
        var privateHandshake = type is not null && type.StartsWith("pv-", StringComparison.Ordinal);
        lock (_gate)
        {
            if (!_rooms.TryGetValue(convo, out var room)) return false;
            if (privateHandshake) { if (!room.Contains(from) && !room.Contains(to)) return false; }
            else if (!room.Contains(from) || !room.Contains(to)) return false;
        }
        // This check runs after the lock because CanJoin reads the conversation store.
        if (privateHandshake && (!CanJoin(convo, from) || !CanJoin(convo, to))) return false;
        _chat.PublishTo(to, "call_signal", new { convo, from, data });
        return true;
    }
    public List<object> ActiveFor(long user)
    {
        List<string> convos;
        lock (_gate) convos = _rooms.Where(r => r.Value.Count > 0 && !r.Value.Contains(user)).Select(r => r.Key).ToList();
        // Only stored participants see active calls, so guests are never offered them here.
        return convos.Where(c => _chat.Store.Participants(c).Contains(user))
            .Select(c => (object)new { convo = c, video = IsVideo(c), users = Members(c).Select(u => new { user_id = u, name = NameOf(u) }).ToList() }).ToList();
    }
    private void Announce(string convo)
    {
        var members = Members(convo);
        var state = new { convo, video = IsVideo(convo),
            users = members.Select(u => new { user_id = u, name = NameOf(u) }).ToList() };
        foreach (var u in members.Concat(Audience(convo)).Distinct()) _chat.PublishTo(u, "call_state", state);
    }
}

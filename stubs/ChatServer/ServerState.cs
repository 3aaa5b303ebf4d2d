// Part of the stand-in for the SelviVia backend and the CalroDor Passport sign-in: the in-memory store.
using System.Security.Cryptography;
using System.Text;
using SelviVia.Core.Dtos;

namespace ChatServer;

/// <summary>A chat user; created on first sign-in or by group seeding.</summary>
public sealed class UserRecord
{
    public required Guid Id { get; init; }
    public required string Username { get; init; }
    public required string DisplayName { get; set; }
    public bool IsDiscoverable { get; set; }
}

/// <summary>One issued access token: its user and, once known, the device it acts for.</summary>
public sealed class SessionRecord
{
    public required string Token { get; init; }
    public required Guid UserId { get; init; }
    public Guid? DeviceId { get; set; }
}

/// <summary>A registered device with its published keys and unclaimed one-time prekeys.</summary>
public sealed class DeviceRecord
{
    public required Guid Id { get; init; }
    public required Guid UserId { get; init; }
    public required RegisterChatKeyBundleRequest Bundle { get; init; }
    public required List<OneTimePrekeyDto> Prekeys { get; init; }
    public required DateTime RegisteredAt { get; init; }
}

/// <summary>One entry of an owner's address book.</summary>
public sealed class ContactRecord
{
    public required Guid Id { get; init; }
    public required Guid OwnerUserId { get; init; }
    public required Guid ContactUserId { get; init; }
    public required DateTime AddedAt { get; init; }
    public bool IsBlocked { get; set; }
}

/// <summary>A single-use contact invite.</summary>
public sealed class InviteRecord
{
    public required string Token { get; init; }
    public required Guid IssuerUserId { get; init; }
    public required DateTime ExpiresAt { get; init; }
    public bool Used { get; set; }
}

/// <summary>A stored row and its delivery state.</summary>
public sealed class MessageRecord
{
    public required ChatMessageDto Dto { get; init; }
    /// <summary>Not yet pushed to the recipient device (it was offline).</summary>
    public bool Pending { get; set; }
    /// <summary>The recipient blocked the sender: never delivered to the recipient.</summary>
    public bool Withheld { get; init; }
    public bool Read { get; set; }
}

/// <summary>A seeded user group.</summary>
public sealed class GroupRecord
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required DateTime CreatedAt { get; init; }
    public required List<Guid> MemberUserIds { get; init; }
}

/// <summary>A group seed from settings: a name and member usernames.</summary>
public sealed class GroupSeed
{
    public string Name { get; set; } = "";
    public List<string> Members { get; set; } = [];
}

/// <summary>
/// Everything the stand-in knows, in memory. Callers take <see cref="Gate"/> around every read or write.
/// </summary>
public sealed class ServerState
{
    private DateTime _lastStamp = DateTime.MinValue;

    public object Gate { get; } = new();
    public Dictionary<Guid, UserRecord> Users { get; } = [];
    public Dictionary<string, SessionRecord> Sessions { get; } = new(StringComparer.Ordinal);
    public Dictionary<Guid, DeviceRecord> Devices { get; } = [];
    public List<ContactRecord> Contacts { get; } = [];
    public Dictionary<string, InviteRecord> Invites { get; } = new(StringComparer.Ordinal);
    public List<MessageRecord> Messages { get; } = [];
    public Dictionary<string, byte[]> Attachments { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<Guid, GroupRecord> Groups { get; } = [];
    /// <summary>Number of hub connections bound to each device.</summary>
    public Dictionary<Guid, int> Online { get; } = [];

    public ServerState(IConfiguration config, ILogger<ServerState> logger)
    {
        foreach (var seed in config.GetSection("Groups").Get<List<GroupSeed>>() ?? [])
        {
            var group = new GroupRecord
            {
                Id = GuidFrom("group:" + seed.Name),
                Name = seed.Name,
                CreatedAt = NextStamp(),
                MemberUserIds = seed.Members.Select(m => EnsureUser(m).Id).Distinct().ToList(),
            };
            Groups[group.Id] = group;
            logger.LogInformation("Seeded group {Name} ({GroupId}): {Members}", seed.Name, group.Id, string.Join(", ", seed.Members));
        }
    }

    /// <summary>Finds a user by username (case-insensitive) or creates one, not discoverable.</summary>
    public UserRecord EnsureUser(string username)
    {
        var user = FindUser(username);
        if (user is not null) return user;
        user = new UserRecord { Id = Guid.NewGuid(), Username = username, DisplayName = username };
        Users[user.Id] = user;
        return user;
    }

    public UserRecord? FindUser(string username) =>
        Users.Values.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    /// <summary>A UTC time strictly later than every earlier stamp, so history paging by time is lossless.</summary>
    public DateTime NextStamp()
    {
        var now = DateTime.UtcNow;
        _lastStamp = now > _lastStamp ? now : _lastStamp.AddTicks(1);
        return _lastStamp;
    }

    /// <summary>The user's most recently registered device, or null.</summary>
    public Guid? PrimaryDevice(Guid userId) =>
        Devices.Values.Where(d => d.UserId == userId).OrderByDescending(d => d.RegisteredAt).Select(d => (Guid?)d.Id).FirstOrDefault();

    public bool HasBlocked(Guid ownerUserId, Guid otherUserId) =>
        Contacts.Any(c => c.OwnerUserId == ownerUserId && c.ContactUserId == otherUserId && c.IsBlocked);

    public bool IsOnline(Guid deviceId) => Online.GetValueOrDefault(deviceId) > 0;

    public ContactDto ToDto(ContactRecord c) =>
        new(c.Id, c.ContactUserId, Users[c.ContactUserId].DisplayName, c.AddedAt, c.IsBlocked, PrimaryDevice(c.ContactUserId));

    /// <summary>Adds <paramref name="contactUserId"/> to the owner's book, or returns the existing entry.</summary>
    public ContactRecord AddContact(Guid ownerUserId, Guid contactUserId)
    {
        var existing = Contacts.FirstOrDefault(c => c.OwnerUserId == ownerUserId && c.ContactUserId == contactUserId);
        if (existing is not null) return existing;
        var row = new ContactRecord { Id = Guid.NewGuid(), OwnerUserId = ownerUserId, ContactUserId = contactUserId, AddedAt = NextStamp() };
        Contacts.Add(row);
        return row;
    }

    /// <summary>The conversation id of an unordered device pair: the same whichever side asks.</summary>
    public static Guid ConversationId(Guid a, Guid b)
    {
        var (lo, hi) = a.CompareTo(b) <= 0 ? (a, b) : (b, a);
        return GuidFrom($"conversation:{lo:D}:{hi:D}");
    }

    private static Guid GuidFrom(string text) => new(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 16));
}

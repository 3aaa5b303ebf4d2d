// Part of the stand-in for the SelviVia backend: the chat hub at /hubs/chat.
using Microsoft.AspNetCore.SignalR;
using SelviVia.Core.Dtos;

namespace ChatServer;

/// <summary>The events the module's hub connection listens for.</summary>
public interface IChatClient
{
    Task OnDirectMessage(ChatMessageDto message);
    Task OnGroupMessage(ChatMessageDto message);
    Task OnMessageRead(Guid messageId, Guid readerDeviceId, Guid? clientMessageId);
    Task OnTypingIndicator(Guid senderUserId, bool isTyping);
}

/// <summary>
/// Routes encrypted rows per device. A connection joins <c>user:{id}</c> at once and <c>device:{id}</c> as
/// soon as its device is known (the token's registered device, the user's only device, or the first
/// sender device it uses); rows for an offline device wait and are flushed when a connection binds it.
/// </summary>
public sealed class ChatHub(ServerState state) : Hub<IChatClient>
{
    private const string DeviceItem = "device";

    public static string DeviceGroup(Guid deviceId) => $"device:{deviceId:D}";
    public static string UserGroup(Guid userId) => $"user:{userId:D}";

    public override async Task OnConnectedAsync()
    {
        Guid userId;
        Guid? device;
        lock (state.Gate)
        {
            var session = state.Session(Context.User!);
            userId = session.UserId;
            var own = state.Devices.Values.Where(d => d.UserId == userId).ToList();
            device = session.DeviceId ?? (own.Count == 1 ? own[0].Id : null);
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, UserGroup(userId));
        if (device is { } id) await BindAsync(id);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue(DeviceItem, out var value) && value is Guid device)
        {
            lock (state.Gate) state.Online[device] = state.Online.GetValueOrDefault(device) - 1;
        }
        return Task.CompletedTask;
    }

    /// <summary>Stores a direct row, pushes it to the recipient device and echoes it to the sender device.</summary>
    public async Task SendDirectMessage(
        Guid senderDeviceId,
        Guid recipientDeviceId,
        string encryptedPayload,
        string ratchetHeader,
        string senderLabel,
        Guid clientMessageId,
        string? x3dhInitialMessageJson)
    {
        var senderUserId = await EnsureSenderAsync(senderDeviceId);
        MessageRecord row;
        bool deliver;
        lock (state.Gate)
        {
            if (!state.Devices.TryGetValue(recipientDeviceId, out var recipient))
                throw new HubException("Unknown recipient device.");

            var existing = state.Messages.FirstOrDefault(m =>
                m.Dto.UserGroupId is null && m.Dto.SenderDeviceId == senderDeviceId && m.Dto.ClientMessageId == clientMessageId);
            if (existing is not null)
            {
                // A retry: only the echo goes out again.
                row = existing;
                deliver = false;
            }
            else
            {
                var withheld = state.HasBlocked(recipient.UserId, senderUserId);
                deliver = !withheld && state.IsOnline(recipientDeviceId);
                row = new MessageRecord
                {
                    Dto = new ChatMessageDto(
                        Guid.NewGuid(),
                        ServerState.ConversationId(senderDeviceId, recipientDeviceId),
                        senderDeviceId,
                        recipientDeviceId,
                        UserGroupId: null,
                        state.Users[senderUserId].DisplayName,
                        encryptedPayload,
                        ratchetHeader,
                        x3dhInitialMessageJson,
                        clientMessageId,
                        state.NextStamp()),
                    Withheld = withheld,
                    Pending = !withheld && !deliver,
                };
                state.Messages.Add(row);
            }
        }
        if (deliver) await Clients.Group(DeviceGroup(recipientDeviceId)).OnDirectMessage(row.Dto);
        await Clients.Group(DeviceGroup(senderDeviceId)).OnDirectMessage(row.Dto);
    }

    /// <summary>Stores one row per member device envelope and pushes each to its device only.</summary>
    public async Task SendUserGroupMessage(
        Guid userGroupId,
        Guid senderDeviceId,
        GroupRecipientEnvelope[] envelopes,
        string senderLabel,
        Guid clientMessageId)
    {
        var senderUserId = await EnsureSenderAsync(senderDeviceId);
        var now = new List<ChatMessageDto>();
        lock (state.Gate)
        {
            if (!state.Groups.TryGetValue(userGroupId, out var group) || !group.MemberUserIds.Contains(senderUserId))
                throw new HubException("Not a member of this group.");

            foreach (var envelope in envelopes)
            {
                if (envelope.RecipientDeviceId == senderDeviceId
                    || !state.Devices.TryGetValue(envelope.RecipientDeviceId, out var recipient)
                    || !group.MemberUserIds.Contains(recipient.UserId))
                    continue;

                var withheld = state.HasBlocked(recipient.UserId, senderUserId);
                var deliver = !withheld && state.IsOnline(recipient.Id);
                var row = new MessageRecord
                {
                    Dto = new ChatMessageDto(
                        Guid.NewGuid(),
                        group.Id,
                        senderDeviceId,
                        recipient.Id,
                        group.Id,
                        state.Users[senderUserId].DisplayName,
                        envelope.EncryptedPayload,
                        envelope.RatchetHeader,
                        envelope.X3dhInitialMessageJson,
                        clientMessageId,
                        state.NextStamp()),
                    Withheld = withheld,
                    Pending = !withheld && !deliver,
                };
                state.Messages.Add(row);
                if (deliver) now.Add(row.Dto);
            }
        }
        foreach (var dto in now)
            await Clients.Group(DeviceGroup(dto.RecipientDeviceId!.Value)).OnGroupMessage(dto);
    }

    /// <summary>Forwards a typing beacon to every connection of the target user (direct chats only).</summary>
    public async Task SendTypingIndicator(Guid targetId, bool isTyping, bool isGroup)
    {
        if (isGroup) return; // the module never sends group beacons
        Guid senderUserId;
        lock (state.Gate) senderUserId = state.Session(Context.User!).UserId;
        if (targetId == senderUserId) return;
        await Clients.Group(UserGroup(targetId)).OnTypingIndicator(senderUserId, isTyping);
    }

    /// <summary>Checks the caller owns the sender device and binds this connection (and token) to it.</summary>
    private async Task<Guid> EnsureSenderAsync(Guid senderDeviceId)
    {
        Guid userId;
        lock (state.Gate)
        {
            var session = state.Session(Context.User!);
            userId = session.UserId;
            if (!state.Devices.TryGetValue(senderDeviceId, out var device) || device.UserId != userId)
                throw new HubException("The sender device is not registered to you.");
            session.DeviceId = senderDeviceId;
        }
        if (!Context.Items.ContainsKey(DeviceItem)) await BindAsync(senderDeviceId);
        return userId;
    }

    /// <summary>Joins the device's group and flushes rows that waited for it.</summary>
    private async Task BindAsync(Guid deviceId)
    {
        Context.Items[DeviceItem] = deviceId;
        await Groups.AddToGroupAsync(Context.ConnectionId, DeviceGroup(deviceId));
        List<ChatMessageDto> pending;
        lock (state.Gate)
        {
            state.Online[deviceId] = state.Online.GetValueOrDefault(deviceId) + 1;
            var rows = state.Messages.Where(m => m.Pending && m.Dto.RecipientDeviceId == deviceId).ToList();
            rows.ForEach(m => m.Pending = false);
            pending = rows.Select(m => m.Dto).ToList();
        }
        foreach (var dto in pending)
        {
            if (dto.UserGroupId is null) await Clients.Caller.OnDirectMessage(dto);
            else await Clients.Caller.OnGroupMessage(dto);
        }
    }
}

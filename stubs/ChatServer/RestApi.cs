// Part of the stand-in for the SelviVia backend and the CalroDor Passport sign-in: the REST calls.
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using SelviVia.Core.Dtos;

namespace ChatServer;

/// <summary>Passport sign-in body.</summary>
public sealed record SignInRequest(string? Username);

/// <summary>Passport sign-in reply: a fresh opaque token (one per sign-in, so one per browser).</summary>
public sealed record SignInResponse(string AccessToken, Guid UserId);

/// <summary>Body of the one-time prekey upload: parallel id and public-key lists.</summary>
public sealed record UploadPrekeysBody(List<uint> Ids, List<string> Publics);

/// <summary>Body of the read mark.</summary>
public sealed record MarkReadBody(Guid ReaderDeviceId);

/// <summary>Body of the contact add.</summary>
public sealed record AddContactBody(Guid ContactUserId);

/// <summary>Reply to an attachment upload.</summary>
public sealed record AttachmentUploadResponse(string Sha256, long Bytes);

/// <summary>Reply to the prekey count.</summary>
public sealed record PrekeyCountResponse(int Count);

/// <summary>Maps the Passport sign-in and every <c>api/v1</c> call the module makes.</summary>
public static class RestApi
{
    private static readonly TimeSpan InviteLifetime = TimeSpan.FromDays(7);

    public static void MapPassport(this WebApplication app)
    {
        app.MapPost("/passport/sign-in", (SignInRequest body, ServerState s) =>
        {
            var username = body.Username?.Trim();
            if (string.IsNullOrEmpty(username)) return Results.BadRequest(new { error = "Username is required." });
            var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            lock (s.Gate)
            {
                var user = s.EnsureUser(username);
                s.Sessions[token] = new SessionRecord { Token = token, UserId = user.Id };
                return Results.Ok(new SignInResponse(token, user.Id));
            }
        });
    }

    public static void MapRestApi(this WebApplication app)
    {
        var api = app.MapGroup("/api/v1").RequireAuthorization();

        api.MapGet("/chat/health", () => Results.Ok(new { status = "ok" }));

        // ---- keys ----

        api.MapPost("/chat/keys", (RegisterChatKeyBundleRequest req, HttpContext ctx, ServerState s) =>
        {
            if (req.DeviceId == Guid.Empty) return Results.BadRequest(new { error = "deviceId is required." });
            lock (s.Gate)
            {
                var me = s.Session(ctx.User);
                if (s.Devices.TryGetValue(req.DeviceId, out var known) && known.UserId != me.UserId)
                    return Results.Conflict(new { error = "Device belongs to another user." });
                s.Devices[req.DeviceId] = new DeviceRecord
                {
                    Id = req.DeviceId,
                    UserId = me.UserId,
                    Bundle = req,
                    Prekeys = [.. req.OneTimePrekeys ?? []],
                    RegisteredAt = s.NextStamp(),
                };
                me.DeviceId = req.DeviceId;
                return Results.NoContent();
            }
        });

        api.MapGet("/chat/keys/{deviceId:guid}", (Guid deviceId, ServerState s) =>
        {
            lock (s.Gate)
            {
                if (!s.Devices.TryGetValue(deviceId, out var d)) return Results.NotFound();
                OneTimePrekeyDto? opk = null;
                if (d.Prekeys.Count > 0)
                {
                    opk = d.Prekeys[0];
                    d.Prekeys.RemoveAt(0);
                }
                var b = d.Bundle;
                return Results.Ok(new ChatKeyBundleDto(d.Id, d.UserId, b.RegistrationId, b.IdentityKeyEd25519, b.IdentityKeyX25519,
                    b.SignedPrekeyId, b.SignedPrekeyPublic, b.SignedPrekeySignature, opk));
            }
        });

        api.MapGet("/chat/keys/{deviceId:guid}/prekeys/count", (Guid deviceId, HttpContext ctx, ServerState s) =>
        {
            lock (s.Gate)
            {
                var (device, error) = OwnDevice(s, ctx, deviceId);
                return device is null ? error! : Results.Ok(new PrekeyCountResponse(device.Prekeys.Count));
            }
        });

        api.MapPost("/chat/keys/{deviceId:guid}/prekeys", (Guid deviceId, UploadPrekeysBody body, HttpContext ctx, ServerState s) =>
        {
            if (body.Ids is null || body.Publics is null || body.Ids.Count != body.Publics.Count)
                return Results.BadRequest(new { error = "ids and publics must be parallel lists." });
            lock (s.Gate)
            {
                var (device, error) = OwnDevice(s, ctx, deviceId);
                if (device is null) return error!;
                for (var i = 0; i < body.Ids.Count; i++)
                {
                    device.Prekeys.RemoveAll(p => p.Id == body.Ids[i]);
                    device.Prekeys.Add(new OneTimePrekeyDto(body.Ids[i], body.Publics[i]));
                }
                return Results.NoContent();
            }
        });

        // ---- messages ----

        api.MapGet("/chat/conversations/{conversationId:guid}/history", (Guid conversationId, string? before, int? limit, HttpContext ctx, ServerState s) =>
        {
            DateTime? cutoff = null;
            if (!string.IsNullOrEmpty(before))
            {
                if (!DateTime.TryParse(before, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                    return Results.BadRequest(new { error = "before must be an ISO-8601 time." });
                cutoff = parsed;
            }
            lock (s.Gate)
            {
                var me = s.Session(ctx.User);
                var mine = s.Devices.Values.Where(d => d.UserId == me.UserId).Select(d => d.Id).ToHashSet();
                var rows = s.Messages
                    .Where(m => m.Dto.UserGroupId is null && m.Dto.ConversationId == conversationId)
                    .Where(m => mine.Contains(m.Dto.SenderDeviceId) || (!m.Withheld && mine.Contains(m.Dto.RecipientDeviceId!.Value)))
                    .Where(m => cutoff is null || m.Dto.SentAt < cutoff)
                    .Select(m => m.Dto)
                    .ToList();
                return Results.Ok(limit is { } n ? rows.TakeLast(Math.Max(n, 0)).ToList() : rows);
            }
        });

        api.MapPost("/chat/messages/{messageId:guid}/read", async (Guid messageId, MarkReadBody body, HttpContext ctx, ServerState s, IHubContext<ChatHub, IChatClient> hub) =>
        {
            ChatMessageDto row;
            bool first;
            lock (s.Gate)
            {
                var me = s.Session(ctx.User);
                var record = s.Messages.FirstOrDefault(m => m.Dto.Id == messageId);
                if (record is null) return Results.NotFound();
                if (!s.Devices.TryGetValue(body.ReaderDeviceId, out var reader) || reader.UserId != me.UserId
                    || record.Dto.RecipientDeviceId != body.ReaderDeviceId)
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                me.DeviceId = body.ReaderDeviceId;
                first = !record.Read;
                record.Read = true;
                row = record.Dto;
            }
            if (first)
                await hub.Clients.Group(ChatHub.DeviceGroup(row.SenderDeviceId)).OnMessageRead(messageId, body.ReaderDeviceId, row.ClientMessageId);
            return Results.NoContent();
        });

        // ---- attachments ----

        api.MapPost("/chat/attachments", async (HttpRequest request, ServerState s) =>
        {
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
            lock (s.Gate) s.Attachments[sha] = bytes;
            return Results.Ok(new AttachmentUploadResponse(sha, bytes.LongLength));
        });

        api.MapGet("/chat/attachments/{sha256}", (string sha256, ServerState s) =>
        {
            lock (s.Gate)
            {
                return s.Attachments.TryGetValue(sha256, out var bytes)
                    ? Results.File(bytes, "application/octet-stream")
                    : Results.NotFound();
            }
        });

        // ---- profile and lookup ----

        api.MapGet("/users/me", (HttpContext ctx, ServerState s) =>
        {
            lock (s.Gate) return Results.Ok(Profile(s.Users[s.Session(ctx.User).UserId]));
        });

        api.MapPut("/users/me", (UpdateSelfChatProfileRequest body, HttpContext ctx, ServerState s) =>
        {
            lock (s.Gate)
            {
                var user = s.Users[s.Session(ctx.User).UserId];
                if (!string.IsNullOrWhiteSpace(body.DisplayName)) user.DisplayName = body.DisplayName.Trim();
                user.IsDiscoverable = body.IsDiscoverable;
                return Results.Ok(Profile(user));
            }
        });

        api.MapGet("/users/lookup", (string? username, HttpContext ctx, ServerState s) =>
        {
            lock (s.Gate)
            {
                var me = s.Session(ctx.User);
                var user = string.IsNullOrWhiteSpace(username) ? null : s.FindUser(username.Trim());
                if (user is null || !user.IsDiscoverable) return Results.NotFound();
                var isContact = s.Contacts.Any(c => c.OwnerUserId == me.UserId && c.ContactUserId == user.Id);
                return Results.Ok(new UserLookupResultDto(user.Id, user.Username, user.DisplayName) { IsContact = isContact });
            }
        });

        // ---- contacts ----

        api.MapGet("/contacts", (HttpContext ctx, ServerState s) =>
        {
            lock (s.Gate)
            {
                var me = s.Session(ctx.User);
                return Results.Ok(s.Contacts.Where(c => c.OwnerUserId == me.UserId).Select(s.ToDto).ToList());
            }
        });

        api.MapPost("/contacts", (AddContactBody body, HttpContext ctx, ServerState s) =>
        {
            lock (s.Gate)
            {
                var me = s.Session(ctx.User);
                if (body.ContactUserId == me.UserId) return Results.BadRequest(new { error = "You cannot add yourself." });
                if (!s.Users.ContainsKey(body.ContactUserId)) return Results.NotFound(new { error = "Unknown user." });
                return Results.Ok(s.ToDto(s.AddContact(me.UserId, body.ContactUserId)));
            }
        });

        api.MapDelete("/contacts/{contactId:guid}", (Guid contactId, HttpContext ctx, ServerState s) =>
        {
            lock (s.Gate)
            {
                var row = OwnContact(s, ctx, contactId);
                if (row is null) return Results.NotFound();
                s.Contacts.Remove(row);
                return Results.NoContent();
            }
        });

        api.MapPost("/contacts/{contactId:guid}/block", (Guid contactId, HttpContext ctx, ServerState s) => SetBlocked(s, ctx, contactId, true));
        api.MapDelete("/contacts/{contactId:guid}/block", (Guid contactId, HttpContext ctx, ServerState s) => SetBlocked(s, ctx, contactId, false));

        // ---- invites ----

        api.MapPost("/contacts/invites", (HttpContext ctx, ServerState s) =>
        {
            var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(18));
            lock (s.Gate)
            {
                var invite = new InviteRecord { Token = token, IssuerUserId = s.Session(ctx.User).UserId, ExpiresAt = DateTime.UtcNow + InviteLifetime };
                s.Invites[token] = invite;
                return Results.Ok(new ContactInviteDto(token, $"selvivia://invite/{token}", invite.ExpiresAt));
            }
        });

        api.MapGet("/contacts/invites/{token}", (string token, HttpContext ctx, ServerState s) =>
        {
            lock (s.Gate)
            {
                if (!s.Invites.TryGetValue(token, out var invite) || invite.Used || invite.ExpiresAt <= DateTime.UtcNow)
                    return Results.NotFound();
                var alreadyContact = ctx.User.Identity?.IsAuthenticated == true
                    && s.Contacts.Any(c => c.OwnerUserId == s.Session(ctx.User).UserId && c.ContactUserId == invite.IssuerUserId);
                return Results.Ok(new ContactInvitePreviewDto(s.Users[invite.IssuerUserId].DisplayName, null, alreadyContact, invite.ExpiresAt));
            }
        }).AllowAnonymous();

        api.MapPost("/contacts/invites/{token}/accept", (string token, HttpContext ctx, ServerState s) =>
        {
            lock (s.Gate)
            {
                var me = s.Session(ctx.User);
                if (!s.Invites.TryGetValue(token, out var invite))
                    return AcceptFailure(StatusCodes.Status404NotFound, "This invite does not exist.");
                if (invite.Used)
                    return AcceptFailure(StatusCodes.Status410Gone, "This invite has already been used.");
                if (invite.ExpiresAt <= DateTime.UtcNow)
                    return AcceptFailure(StatusCodes.Status410Gone, "This invite has expired.");
                if (invite.IssuerUserId == me.UserId)
                    return AcceptFailure(StatusCodes.Status400BadRequest, "You cannot accept your own invite.");

                invite.Used = true;
                var mine = s.AddContact(me.UserId, invite.IssuerUserId);
                s.AddContact(invite.IssuerUserId, me.UserId);
                return Results.Ok(new ContactInviteAcceptResult(true, mine.Id, invite.IssuerUserId, null));
            }
        });

        // ---- groups ----

        api.MapGet("/user-groups/{groupId:guid}", (Guid groupId, HttpContext ctx, ServerState s) =>
        {
            lock (s.Gate)
            {
                var me = s.Session(ctx.User);
                if (!s.Groups.TryGetValue(groupId, out var group) || !group.MemberUserIds.Contains(me.UserId))
                    return Results.NotFound();
                var members = group.MemberUserIds.Select(id => new UserGroupMemberDto(
                    id,
                    s.Users[id].DisplayName,
                    s.Devices.Values.Where(d => d.UserId == id).OrderBy(d => d.RegisteredAt)
                        .Select(d => new UserGroupMemberDeviceDto(d.Id)).ToList())).ToList();
                return Results.Ok(new UserGroupDetailDto(group.Id, group.Name, null, group.CreatedAt, members));
            }
        });
    }

    private static SelfChatProfileDto Profile(UserRecord u) => new(u.Id, u.Username, u.DisplayName, u.IsDiscoverable);

    private static IResult AcceptFailure(int status, string error) =>
        Results.Json(new ContactInviteAcceptResult(false, null, null, error), statusCode: status);

    /// <summary>The caller's own device, or the 404/403 to answer with; binds the token to it.</summary>
    private static (DeviceRecord? Device, IResult? Error) OwnDevice(ServerState s, HttpContext ctx, Guid deviceId)
    {
        var me = s.Session(ctx.User);
        if (!s.Devices.TryGetValue(deviceId, out var device)) return (null, Results.NotFound());
        if (device.UserId != me.UserId) return (null, Results.StatusCode(StatusCodes.Status403Forbidden));
        me.DeviceId = deviceId;
        return (device, null);
    }

    private static ContactRecord? OwnContact(ServerState s, HttpContext ctx, Guid contactId)
    {
        var me = s.Session(ctx.User);
        return s.Contacts.FirstOrDefault(c => c.Id == contactId && c.OwnerUserId == me.UserId);
    }

    private static IResult SetBlocked(ServerState s, HttpContext ctx, Guid contactId, bool blocked)
    {
        lock (s.Gate)
        {
            var row = OwnContact(s, ctx, contactId);
            if (row is null) return Results.NotFound();
            row.IsBlocked = blocked;
            return Results.NoContent();
        }
    }
}

/*
 * Runs end-to-end chat scenarios against a server started inside the test. Each test signs users
 * in, then drives their REST client and hub connection. Hub events fill per-user queues, and the
 * assertions poll those queues through TestChatClient.WaitForAsync, matching items by client
 * message id, so arrival order does not matter. The `await using` declarations dispose the clients
 * and then the server, in reverse order, when the test ends.
 */
using System.Net;
using System.Text;
using ChatServer;
using Microsoft.Extensions.DependencyInjection;
using SelviVia.Client.Services;
using SelviVia.Crypto;
using Xunit;

namespace SelviVia.Tests.Server;

/// <summary>
/// The module's own REST client, hub connection and session manager against the stand-in server,
/// each user in its own browser (own in-memory store, own Passport token).
/// </summary>
public class ChatServerTests
{
    [Fact]
    public async Task TwoUsersFindEachOtherAndChat()
    {
        await using var server = await TestChatServer.StartAsync();
        // SignInAsync only builds the client. StartAsync then registers the device's key bundle
        // and connects the hub, and both are needed before others can fetch this device's bundle
        // or receive on it.
        await using var alice = await (await server.SignInAsync("alice")).StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();

        // Invite: bob issues, alice previews and accepts; both end up in each other's book.
        var invite = await bob.Rest.CreateInviteAsync();
        // The invite token from this result is what the preview and accept calls below take.
        Assert.NotNull(invite);
        var preview = await alice.Rest.PreviewInviteAsync(invite.Token);
        Assert.Equal("bob", preview?.IssuerDisplayName);
        Assert.False(preview!.AlreadyContact);
        Assert.True((await alice.Rest.AcceptInviteAsync(invite.Token))?.Success);
        // Accepting alone links both sides: alice's list has exactly one entry, bob, and bob's
        // list gets alice without any call from bob.
        var bobInAlice = Assert.Single(await alice.Rest.ListContactsAsync());
        Assert.Equal(bob.UserId, bobInAlice.ContactUserId);
        Assert.Equal(bob.Device.DeviceId, bobInAlice.PrimaryDeviceId);
        Assert.Equal(alice.Device.DeviceId, Assert.Single(await bob.Rest.ListContactsAsync()).PrimaryDeviceId);

        // Lookup finds only discoverable users, by exact name; adding again returns the same entry.
        Assert.Null(await alice.Rest.LookupUsernameAsync("bob"));
        Assert.True((await bob.Rest.UpdateMyProfileAsync(null, isDiscoverable: true))?.IsDiscoverable);
        // "bo" is a prefix of "bob" and still finds nothing, while "BOB" below does, so the match
        // is whole-name and ignores case.
        Assert.Null(await alice.Rest.LookupUsernameAsync("bo"));
        var found = await alice.Rest.LookupUsernameAsync("BOB");
        Assert.Equal(bob.UserId, found?.UserId);
        Assert.True(found!.IsContact);
        // Adding an existing contact returns the entry the invite created, with the same Id,
        // rather than a second one.
        Assert.Equal(bobInAlice.Id, (await alice.Rest.AddContactAsync(bob.UserId))?.Id);

        // Alice -> bob: encrypted, echoed to alice, decrypted by bob.
        var sent = await alice.Hub.SendDirectMessageAsync(bobInAlice.PrimaryDeviceId!.Value, "hello bob");
        var echo = await TestChatClient.WaitForAsync(alice.Direct, m => m.ClientMessageId == sent.ClientMessageId);
        Assert.True(echo.IsLocalEcho);
        var atBob = await TestChatClient.WaitForAsync(bob.Direct, m => m.ClientMessageId == sent.ClientMessageId);
        Assert.Equal("hello bob", atBob.Plaintext);
        Assert.Equal("alice", atBob.SenderLabel);
        // Sender echo and recipient copy carry the same server message id and conversation id, so
        // both sides file the message under one conversation.
        Assert.Equal(echo.MessageId, atBob.MessageId);
        Assert.Equal(echo.ConversationId, atBob.ConversationId);
        // The plaintext must not appear in the payload that went to the server.
        Assert.DoesNotContain("hello bob", sent.EncryptedPayload);

        // Bob -> alice in the same conversation.
        var reply = await bob.Hub.SendDirectMessageAsync(alice.Device.DeviceId, "hi alice");
        var atAlice = await TestChatClient.WaitForAsync(alice.Direct, m => m.ClientMessageId == reply.ClientMessageId);
        Assert.Equal("hi alice", atAlice.Plaintext);
        // The reply lands in the conversation alice's first message created, not in a new one.
        Assert.Equal(echo.ConversationId, atAlice.ConversationId);
        Assert.True((await TestChatClient.WaitForAsync(bob.Direct, m => m.ClientMessageId == reply.ClientMessageId)).IsLocalEcho);

        // Bob reads alice's message: the receipt reaches alice once.
        await bob.Rest.MarkReadAsync(atBob.MessageId, bob.Device.DeviceId);
        // The second identical call must not fail. The wait below only checks that at least one
        // receipt arrives.
        await bob.Rest.MarkReadAsync(atBob.MessageId, bob.Device.DeviceId);
        var read = await TestChatClient.WaitForAsync(alice.Reads, r => r.MessageId == atBob.MessageId);
        Assert.Equal(bob.Device.DeviceId, read.ReaderDeviceId);
        // The receipt carries the client message id of alice's original send, so alice can match
        // it to her own copy.
        Assert.Equal(sent.ClientMessageId, read.ClientMessageId);

        // Bob goes offline; what alice sends meanwhile decrypts from history on bob's next load.
        await bob.Hub.DisposeAsync();
        var later = await alice.Hub.SendDirectMessageAsync(bob.Device.DeviceId, "while you were away");
        await TestChatClient.WaitForAsync(alice.Direct, m => m.ClientMessageId == later.ClientMessageId);
        // This connection shares bob's stores and is never connected, and loading history still
        // works on it.
        await using var reloaded = bob.NewHubConnection();
        var history = await reloaded.LoadHistoryAsync(echo.ConversationId);
        Assert.Contains(history, m => m.Plaintext == "while you were away" && !m.IsLocalEcho);
        // Bob's own earlier reply comes back from history flagged as a local echo, not as an
        // incoming message.
        Assert.Contains(history, m => m.ClientMessageId == reply.ClientMessageId && m.IsLocalEcho);
        // An unknown conversation id yields an empty list, not null or an error.
        Assert.Empty(await alice.Rest.GetConversationHistoryAsync(Guid.NewGuid()));
        // `before` excludes alice's reply, which was sent at exactly atAlice.SentAt, and the later
        // offline message is newer still, so only the first message remains.
        var page = await alice.Rest.GetConversationHistoryAsync(echo.ConversationId, before: atAlice.SentAt, limit: 200);
        Assert.Equal(sent.ClientMessageId, Assert.Single(page).ClientMessageId);
    }

    [Fact]
    public async Task AttachmentUploadsAndDownloads()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var alice = await (await server.SignInAsync("alice")).StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();

        var file = Encoding.UTF8.GetBytes("a small file");
        // Encrypt returns a fresh content key and the ciphertext blob. Only the blob is uploaded,
        // and the key travels inside the encrypted message.
        var (key, blob) = ChatAttachmentCrypto.Encrypt(file);
        var upload = await alice.Rest.UploadAttachmentAsync(blob);
        // The server counts the uploaded ciphertext, so Bytes is the blob's length, not the
        // file's.
        Assert.Equal(blob.Length, upload.Bytes);
        var descriptor = new AttachmentDescriptor(
            Sha256: upload.Sha256, ContentKey: Convert.ToBase64String(key), FileName: "note.txt", MimeType: "text/plain", SizeBytes: file.Length);
        var sent = await alice.Hub.SendDirectAttachmentAsync(bob.Device.DeviceId, descriptor, caption: "see this");

        var atBob = await TestChatClient.WaitForAsync(bob.Direct, m => m.ClientMessageId == sent.ClientMessageId);
        Assert.Equal("see this", atBob.Plaintext);
        // The hash is upper-cased before download and the blob is still found, so hash lookup
        // ignores case.
        var fetched = await bob.Rest.DownloadAttachmentAsync(atBob.Attachment!.Sha256.ToUpperInvariant());
        Assert.Equal(file, ChatAttachmentCrypto.Decrypt(Convert.FromBase64String(atBob.Attachment.ContentKey), fetched!));
        // A 64-character hash that no upload produced returns null rather than throwing.
        Assert.Null(await bob.Rest.DownloadAttachmentAsync(new string('0', 64)));

        // Bob goes offline; alice retries a failed attachment-only send, and bob's history
        // backfill shows it with its attachment.
        await bob.Hub.DisposeAsync();
        // A state service over alice's live hub. The optimistic append and the failure mark below
        // are local only, and RetrySendAsync does the actual send under the same client message
        // id.
        var aliceState = new ChatStateService(hub: alice.Hub);
        var cmid = Guid.NewGuid();
        aliceState.AppendOptimisticAttachment(bob.Device.DeviceId, descriptor, caption: null, cmid, alice.Device.DeviceId);
        aliceState.MarkSendFailed(cmid, "offline");
        Assert.True(await aliceState.RetrySendAsync(cmid));
        // The echo arrives with the client message id chosen locally, showing the retry reused it.
        var echo = await TestChatClient.WaitForAsync(alice.Direct, m => m.ClientMessageId == cmid);
        // Bob's state runs over a new, unconnected connection, so SelectAsync must fill messages
        // from stored history.
        var bobState = new ChatStateService(hub: bob.NewHubConnection());
        await bobState.SelectAsync(echo.ConversationId);
        Assert.Equal("note.txt", Assert.Single(bobState.MessagesFor(echo.ConversationId), b => b.ClientMessageId == cmid).Attachment?.FileName);
    }

    [Fact]
    public async Task GroupMessageReachesEveryOtherMemberDeviceOfflineOnesOnConnect()
    {
        // The extra arguments use command-line configuration syntax to seed one group named Team
        // with ann, ben and cat as members.
        await using var server = await TestChatServer.StartAsync(
            "--Groups:0:Name=Team", "--Groups:0:Members:0=ann", "--Groups:0:Members:1=ben", "--Groups:0:Members:2=cat");
        Guid groupId;
        var state = server.App.Services.GetRequiredService<ServerState>();
        // Server state is read under its Gate lock, the same lock the server code uses, to get the
        // seeded group's generated id.
        lock (state.Gate) groupId = state.Groups.Values.Single(g => g.Name == "Team").Id;

        await using var ann = await (await server.SignInAsync("ann")).StartAsync();
        await using var ben = await (await server.SignInAsync("ben")).StartAsync();
        await using var cat = await server.SignInAsync("cat");
        // Registering the bundle without connecting lets senders build a session to cat while cat
        // cannot yet receive live.
        await cat.Device.EnsureDeviceAsync(); // registered but offline until after the send
        await using var dan = await (await server.SignInAsync("dan")).StartAsync();

        var group = await ann.Rest.GetUserGroupAsync(groupId);
        Assert.Equal("Team", group?.Name);
        // Every member device except the sender's own: ben's and cat's, hence two.
        var peers = group!.Members.SelectMany(m => m.Devices).Select(d => d.DeviceId).Where(d => d != ann.Device.DeviceId).ToList();
        Assert.Equal(2, peers.Count);
        // Dan is signed in but not a member, so the group comes back as null.
        Assert.Null(await dan.Rest.GetUserGroupAsync(groupId));

        // A send while the hub is down bootstraps no session that the next send would then lack.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ann.NewHubConnection().SendUserGroupMessageAsync(groupId, "too early", peers));
        // ServerCallMade shows the send reached the server, even though cat was not connected at
        // that point.
        var result = await ann.Hub.SendUserGroupMessageAsync(groupId, "hi team", peers);
        Assert.True(result.ServerCallMade);
        // Cat connects only now, and the loop below expects cat to get the message that was sent
        // while it was offline.
        Assert.True(await cat.Hub.ConnectAsync());
        foreach (var member in new[] { ben, cat })
        {
            var got = await TestChatClient.WaitForAsync(member.Group, m => m.ClientMessageId == result.ClientMessageId);
            Assert.Equal("hi team", got.Plaintext);
            Assert.Equal(groupId, got.UserGroupId);
            // Each copy is addressed to one device, so every recipient sees its own device id.
            Assert.Equal(member.Device.DeviceId, got.RecipientDeviceId);
        }
        // A fixed wait gives any stray delivery time to arrive before checking that the non-member
        // and the sender received nothing.
        await Task.Delay(200);
        Assert.Empty(dan.Group);
        Assert.Empty(ann.Group);
    }

    [Fact]
    public async Task ErrorPathsTheModuleShows()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var alice = await (await server.SignInAsync("alice")).StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var carol = await (await server.SignInAsync("carol")).StartAsync();

        Assert.Equal(HttpStatusCode.OK, await alice.Rest.PingAsync());
        // A client whose token was never issued by sign-in, and whose user id is empty.
        await using var stale = new TestChatClient(server.BaseUrl, "not-a-token", Guid.Empty);
        Assert.Equal(HttpStatusCode.Unauthorized, await stale.Rest.PingAsync());

        // A random device id has no registered bundle. The hub call wraps the failure, so the
        // reason is on InnerException.
        var noBundle = await Assert.ThrowsAsync<InvalidOperationException>(() => alice.Hub.SendDirectMessageAsync(Guid.NewGuid(), "anyone?"));
        Assert.Contains("No key bundle", noBundle.InnerException?.Message);

        var invite = await alice.Rest.CreateInviteAsync();
        Assert.True((await bob.Rest.AcceptInviteAsync(invite!.Token))?.Success);
        // An invite works once: a second accept reports failure with a message rather than
        // throwing.
        var second = await carol.Rest.AcceptInviteAsync(invite.Token);
        Assert.False(second?.Success);
        Assert.Equal("This invite has already been used.", second!.Error);
        // After use, preview returns null too, the same as for an unknown token.
        Assert.Null(await carol.Rest.PreviewInviteAsync(invite.Token));
    }
}

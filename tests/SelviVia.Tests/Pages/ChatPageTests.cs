/*
 * Drives the chat page through bunit, one Browser per signed-in user, against a fresh
 * TestChatServer that each test starts and disposes. Other users are TestChatClient instances that
 * talk to the hub and REST API directly, and they record what reaches them in lists that
 * WaitForAsync polls. Checks on the page wait for the expected markup, path, recorded JS interop
 * calls or toasts. Hub events arrive asynchronously and re-render the page, so a plain read right
 * after an action could miss them. Every server, client and browser is created with await using,
 * so nothing carries over between tests.
 */
using System.Text;
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using SelviVia.Client.Services;
using SelviVia.Crypto;
using SelviVia.Tests.Server;
using Xunit;
using ChatPage = SelviVia.Client.Pages.Index;

namespace SelviVia.Tests.Pages;

/// <summary>/chat with its sidebar and thread, each user in a browser of their own against the stand-in server.</summary>
public class ChatPageTests
{
    /// <summary>
    /// Returns the title of the status icon in the bubble whose text contains the given text.
    /// Single throws if no bubble or several bubbles match, so each test passes text that is unique
    /// in the thread.
    /// </summary>
    private static string StatusOf(IRenderedComponent<ChatPage> cut, string text) =>
        cut.FindAll(".bubble").Single(b => b.TextContent.Contains(text)).QuerySelector(".bubble-status")!.GetAttribute("title")!;

    /// <summary>
    /// A signed-in user with no history sees both empty states and no offline banner, and the
    /// contacts button goes to /chat/contacts.
    /// </summary>
    [Fact]
    public async Task Opens_ready_with_no_conversation_and_open_contacts_goes_to_contacts()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");

        // OpenChat returns only once the hub connection reports connected, so the missing offline
        // banner is checked against a live connection.
        var cut = alice.OpenChat();

        cut.Sees("No conversation selected", "No conversations yet");
        Assert.DoesNotContain("Live chat connection is offline", cut.Text());
        cut.Button("Open contacts").Click();
        // The click's navigation may land after Click returns, so the path is checked again until
        // it matches or the wait times out.
        cut.WaitForAssertion(() => Assert.Equal("/chat/contacts", alice.Path));
    }

    [Fact]
    public async Task Sign_in_again_clears_the_stale_tokens_and_reloads_the_app()
    {
        await using var server = await TestChatServer.StartAsync();
        // With a null token the page asks the user to sign in before it calls the backend.
        await using var alice = new Browser(server.BaseUrl, token: null);

        var cut = alice.Render<ChatPage>();
        cut.Sees("You need to sign in again");
        cut.Button("Sign in with Passport").Click();

        // VerifyInvoke expects exactly one localStorage.removeItem call, and its single argument
        // must be the Passport token key.
        Assert.Equal("passport_tokens", alice.JSInterop.VerifyInvoke("localStorage.removeItem").Arguments.Single());
        Assert.Equal("/", alice.Path);
    }

    [Fact]
    public async Task Try_again_reaches_the_backend_once_it_answers()
    {
        await using var server = await TestChatServer.StartAsync();
        var session = await server.PassportSignInAsync("alice");
        // The token is valid, but port 1 on loopback has nothing listening, so the first load
        // fails on the connection and not on the session.
        await using var alice = new Browser("http://127.0.0.1:1", session.AccessToken);

        var cut = alice.Render<ChatPage>();
        cut.Sees("Chat backend is unreachable", "(HTTP ServiceUnavailable)");
        // Points the resolved ChatOptions at the running server before Try again, so the retry
        // reaches a backend that answers.
        alice.Get<ChatOptions>().ApiBaseUrl = server.BaseUrl;
        cut.Button("Try again").Click();

        cut.Sees("No conversation selected");
    }

    [Fact]
    public async Task Reconnect_brings_the_dropped_live_connection_back()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        var cut = alice.OpenChat();

        // Disposing alice's hub connection drops the live link. The explicit Render then
        // re-renders the page before the offline banner is expected.
        await alice.Get<ChatHubConnection>().DisposeAsync();
        cut.Render();
        cut.Sees("Live chat connection is offline");
        cut.Button("Reconnect").Click();

        cut.WaitForAssertion(() => Assert.DoesNotContain("Live chat connection is offline", cut.Text()));
        // After Reconnect the same resolved ChatHubConnection must report connected again.
        Assert.True(alice.Get<ChatHubConnection>().IsConnected);
    }

    [Fact]
    public async Task Deep_link_opens_the_peers_thread_and_cleans_the_address()
    {
        await using var server = await TestChatServer.StartAsync();
        // bob signs in and starts his hub client, so he has a registered device for the deep link
        // to point at.
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");

        // Given bob, OpenChat navigates to /chat?peer=…&user=…&label=Bob before rendering and then
        // waits for the composer.
        var cut = alice.OpenChat(bob);

        Assert.Equal("Bob", cut.Find(".thread-header-title").TextContent);
        // The subtitle is an ellipsis followed by the last eight characters of bob's device id in
        // N format. For example, an id whose N form ends in 0a1b2c3d shows as …0a1b2c3d.
        Assert.Equal("…" + bob.Device.DeviceId.ToString("N")[^8..], cut.Find(".thread-header-sub").TextContent);
        cut.Sees("No messages yet. Say hello.");
        // Once the query has been read, the address is left as bare /chat.
        Assert.Equal("/chat", alice.Path);
    }

    [Fact]
    public async Task Incoming_conversation_shows_in_the_sidebar_unread_and_opens_on_click()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        var cut = alice.OpenChat();

        // bob sends before alice has any thread open, so the conversation can only appear through
        // the live event.
        var sent = await bob.Hub.SendDirectMessageAsync(alice.DeviceId, "hello from bob");

        // Waits until the live event has added the sidebar entry, and checks the label it shows
        // for bob.
        cut.WaitForAssertion(() => Assert.Equal("bob1", cut.Find(".conversation-item .rz-stack").TextContent.Trim()));
        cut.Find(".conversation-item").Click();
        cut.WaitForAssertion(() => Assert.Equal("hello from bob", cut.Find(".bubble-text").TextContent));
        Assert.Contains("selected", cut.Find(".conversation-item").ClassName);
        // Opening the thread must send a read receipt. bob first waits for the echo of his own
        // send to learn the server's MessageId, then waits for a read event that carries that id.
        var echo = await TestChatClient.WaitForAsync(bob.Direct, m => m.ClientMessageId == sent.ClientMessageId);
        await TestChatClient.WaitForAsync(bob.Reads, r => r.MessageId == echo.MessageId);
    }

    [Fact]
    public async Task Sent_message_reaches_the_peer_and_turns_delivered_then_read()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        var cut = alice.OpenChat(bob);

        // Change raises the textarea's change binding, so the composer holds the text before send
        // is clicked.
        cut.Find("textarea").Change("hello bob");
        cut.Button("send").Click();

        var atBob = await TestChatClient.WaitForAsync(bob.Direct, m => m.Plaintext == "hello bob");
        cut.WaitForAssertion(() => Assert.Equal("Delivered", StatusOf(cut, "hello bob")));
        // The composer is emptied after sending. A missing value attribute counts as empty.
        Assert.Equal("", cut.Find("textarea").GetAttribute("value") ?? "");
        // bob marks the message read over REST, and alice's bubble has to move from Delivered to
        // Read by peer through the live connection.
        await bob.Rest.MarkReadAsync(atBob.MessageId, bob.Device.DeviceId);
        cut.WaitForAssertion(() => Assert.Equal("Read by peer", StatusOf(cut, "hello bob")));
    }

    [Fact]
    public async Task Retry_resends_a_message_that_failed_while_offline()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        var cut = alice.OpenChat(bob);
        // With the hub connection disposed before sending, the message fails and offers a retry.
        await alice.Get<ChatHubConnection>().DisposeAsync();

        cut.Find("textarea").Change("are you there");
        cut.Button("send").Click();
        cut.WaitForAssertion(() => Assert.Equal("Send failed — tap retry", StatusOf(cut, "are you there")));
        // The same ChatHubConnection is reconnected before Retry, so the resend goes out over a
        // live link and reaches bob.
        await alice.Get<ChatHubConnection>().ConnectAsync();
        cut.Button("Retry").Click();

        cut.WaitForAssertion(() => Assert.Equal("Delivered", StatusOf(cut, "are you there")));
        await TestChatClient.WaitForAsync(bob.Direct, m => m.Plaintext == "are you there");
    }

    [Fact]
    public async Task Attached_file_goes_out_with_the_composer_text_as_caption()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        var cut = alice.OpenChat(bob);

        cut.Find("textarea").Change("see this");
        // Uploading through InputFile sends straight away, with no send click, and takes the
        // composer text as the caption.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("a small file", "note.txt", contentType: "text/plain"));

        var atBob = await TestChatClient.WaitForAsync(bob.Direct, m => m.Attachment is not null);
        Assert.Equal(("see this", "note.txt"), (atBob.Plaintext, atBob.Attachment!.FileName));
        // 12 B is the length of "a small file", which is 12 ASCII characters.
        cut.Sees("note.txt", "12 B", "see this");
        cut.WaitForAssertion(() => Assert.Equal("Delivered", StatusOf(cut, "note.txt")));
    }

    [Fact]
    public async Task Received_image_previews_inline_and_downloads_decrypted()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        // The JS call that turns bytes into a preview URL is stubbed to return a fixed value, so
        // the img src can be compared.
        alice.JSInterop.Setup<string?>("selviViaAttachments.blobUrlFromBytes", _ => true).SetResult("blob:preview");
        var cut = alice.OpenChat();

        var image = Encoding.UTF8.GetBytes("not really a png");
        // bob encrypts the bytes under a fresh key and uploads only the ciphertext. The descriptor
        // then carries the upload's Sha256, the key in base64, the name, the type and the
        // plaintext length.
        var (key, blob) = ChatAttachmentCrypto.Encrypt(image);
        var upload = await bob.Rest.UploadAttachmentAsync(blob);
        await bob.Hub.SendDirectAttachmentAsync(alice.DeviceId,
            new AttachmentDescriptor(upload.Sha256, Convert.ToBase64String(key), "cat.png", "image/png", image.Length), caption: null);
        // The click is retried until the incoming conversation has appeared in the sidebar.
        cut.WaitForAssertion(() => cut.Find(".conversation-item").Click());

        cut.WaitForAssertion(() => Assert.Equal("blob:preview", cut.Find("img.bubble-image").GetAttribute("src")));
        cut.Find("button.bubble-attachment").Click();
        // The third triggerDownload argument must equal the original plaintext, so the file
        // reaches JS already decrypted. The first argument is the file name.
        cut.WaitForAssertion(() => Assert.Equal(image,
            alice.JSInterop.VerifyInvoke("selviViaAttachments.triggerDownload").Arguments[2]));
        Assert.Equal("cat.png", alice.JSInterop.VerifyInvoke("selviViaAttachments.triggerDownload").Arguments[0]);
    }

    [Fact]
    public async Task Typing_shows_to_the_peer_and_the_peers_typing_shows_here()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        var cut = alice.OpenChat(bob);

        // One typed character is enough to send bob a typing-started event that carries alice's
        // user id.
        cut.Find("textarea").Change("h");
        var typing = await TestChatClient.WaitForAsync(bob.Typing, t => t.IsTyping);
        Assert.Equal(alice.UserId, typing.SenderUserId);

        // A direct typing indicator is addressed by user id, with isGroup false.
        await bob.Hub.SendTypingIndicatorAsync(alice.UserId, isTyping: true, isGroup: false);
        cut.Sees("Bob is typing…");
    }

    [Fact]
    public async Task Group_picked_in_the_sidebar_shows_its_messages_and_sends_to_members()
    {
        // Configuration arguments define one group named Team whose members are ann, ben and cat.
        await using var server = await TestChatServer.StartAsync("--Groups:0:Name=Team", "--Groups:0:Members:0=ann", "--Groups:0:Members:1=ben", "--Groups:0:Members:2=cat");
        await using var ben = await (await server.SignInAsync("ben")).StartAsync();
        await using var ann = await Browser.SignInAsync(server, "ann");
        var cut = ann.OpenChat();
        // The group id comes from the server state, where Single requires that exactly one group
        // exists.
        var group = (await ben.Rest.GetUserGroupAsync(server.App.Services.GetRequiredService<ChatServer.ServerState>().Groups.Keys.Single()))!;
        // ann's device is the only recipient listed for ben's group message.
        await ben.Hub.SendUserGroupMessageAsync(group.Id, "hi team", [ann.DeviceId]);

        // The group's sidebar item is found by its last message text, and the click is retried
        // until the item exists.
        cut.WaitForAssertion(() => cut.FindAll(".conversation-item").Single(i => i.TextContent.Contains("hi team")).Click());
        cut.Sees("Team", "3 members");
        cut.Find("textarea").Change("hello ben");
        cut.Button("send").Click();

        var atBen = await TestChatClient.WaitForAsync(ben.Group, m => m.Plaintext == "hello ben");
        Assert.Equal(group.Id, atBen.UserGroupId);
        // Only ann's own bubble is expected to carry a status, so Single picks the message she
        // just sent.
        cut.WaitForAssertion(() => Assert.Equal("Delivered", cut.FindAll(".bubble-own .bubble-status").Single().GetAttribute("title")));
    }

    [Fact]
    public async Task Checks_backend_session_blank_text_and_file_size()
    {
        await using var server = await TestChatServer.StartAsync();
        // An empty base URL reads as an unconfigured backend. A token the running server does not
        // accept reads as a session to sign in again.
        await using var unconfigured = new Browser("", "any-token");
        unconfigured.Render<ChatPage>().Sees("Chat backend is not configured");
        await using var stale = new Browser(server.BaseUrl, "not-a-token");
        stale.Render<ChatPage>().Sees("You need to sign in again");

        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        var cut = alice.OpenChat(bob);
        cut.Find("textarea").Change("   ");
        // Text made only of whitespace leaves send disabled.
        Assert.True(cut.Button("send").HasAttribute("disabled"));

        // The file is 20 * 1024 * 1024 + 1 = 20,971,521 bytes. It is refused with a toast whose
        // text starts with the file name, and no bubble is added.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[20 * 1024 * 1024 + 1], "big.bin"));
        cut.WaitForAssertion(() => Assert.StartsWith("File too large: big.bin is", Assert.Single(alice.Toasts)));
        Assert.Empty(cut.FindAll(".bubble"));
    }
}

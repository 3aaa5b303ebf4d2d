/*
 * Checks the contacts page's tabs: the address book, the blocked list, username search and invite
 * links. Most tests first make alice and bob contacts through an invite bob creates and alice
 * accepts through her own ChatRestClient. The page is then rendered in alice's Browser, and its
 * rows, tabs, toasts and path are checked. When a click opens a confirm dialog, AnswerDialogs is
 * set up before rendering, and the list it returns records the titles that were asked.
 */
using Bunit;
using SelviVia.Client.Pages;
using SelviVia.Client.Services;
using SelviVia.Tests.Server;
using Xunit;

namespace SelviVia.Tests.Pages;

/// <summary>/chat/contacts: the address book, the username search and invite links.</summary>
public class ContactsPageTests
{
    /// <summary>Bob invites, alice accepts: each is in the other's book.</summary>
    private static async Task BecomeContactsAsync(Browser alice, TestChatClient bob)
    {
        // Both sides are set up through the REST clients, with no page rendered. Because of the
        // null-conditional, a null answer fails Assert.True just as Success false does.
        var invite = await bob.Rest.CreateInviteAsync();
        Assert.True((await alice.Get<ChatRestClient>().AcceptInviteAsync(invite!.Token))?.Success);
    }

    [Fact]
    public async Task Lists_contacts_and_back_goes_to_chat()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        await BecomeContactsAsync(alice, bob);

        var cut = alice.Render<Contacts>();

        // The contact row can appear after the first render, so the name check waits.
        cut.WaitForAssertion(() => Assert.Equal("bob", cut.Find(".contact-name").TextContent));
        // Tab awaits its click, so the Blocked panel has rendered before the next check.
        await cut.Tab("Blocked");
        cut.Sees("No blocked contacts.");
        cut.Button("Back to chat").Click();
        cut.WaitForAssertion(() => Assert.Equal("/chat", alice.Path));
    }

    [Fact]
    public async Task Start_chat_opens_the_contacts_thread()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        await BecomeContactsAsync(alice, bob);

        var cut = alice.Render<Contacts>();
        cut.Button("Start chat").Click();

        // Start chat builds the /chat deep link from bob's device id and user id in D format, with
        // his username as the label.
        cut.WaitForAssertion(() => Assert.Equal($"/chat?peer={bob.Device.DeviceId:D}&user={bob.UserId:D}&label=bob", alice.Path));
    }

    [Fact]
    public async Task Block_after_confirming_moves_the_contact_to_blocked_and_unblock_brings_it_back()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        await BecomeContactsAsync(alice, bob);
        // Hooked before render and click: every confirm dialog is answered yes.
        var asked = alice.AnswerDialogs(true);
        var cut = alice.Render<Contacts>();

        cut.Button("Block").Click();

        cut.WaitForAssertion(() => Assert.Contains("Blocked: ", alice.Toasts));
        // Exactly one confirmation, with this title, was asked before blocking.
        Assert.Equal(["Block contact?"], asked);
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".contact-name")));
        await cut.Tab("Blocked");
        // The blocked row shows the name followed by a blocked marker.
        cut.WaitForAssertion(() => Assert.Equal(["bob", "blocked"], cut.FindAll(".contact-row.blocked .contact-meta span").Select(s => s.TextContent)));
        cut.Button("Unblock").Click();
        cut.WaitForAssertion(() => Assert.Contains("Unblocked: ", alice.Toasts));
        await cut.Tab("Contacts");
        cut.WaitForAssertion(() => Assert.Equal("bob", cut.Find(".contact-name").TextContent));
    }

    [Fact]
    public async Task Remove_after_confirming_drops_the_contact()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        await BecomeContactsAsync(alice, bob);
        var asked = alice.AnswerDialogs(true);
        var cut = alice.Render<Contacts>();

        cut.Button("Remove").Click();

        cut.Sees("No contacts yet");
        Assert.Equal(["Remove contact?"], asked);
        Assert.Contains("Contact removed: ", alice.Toasts);
        // The server's contact list is checked as well, so the removal is not only on screen.
        Assert.Empty(await alice.Get<ChatRestClient>().ListContactsAsync());
    }

    [Fact]
    public async Task Find_shows_a_discoverable_user_and_add_puts_them_in_the_book()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        // bob is made discoverable, so his exact username can be found by search.
        await bob.Rest.UpdateMyProfileAsync(null, isDiscoverable: true);
        await using var alice = await Browser.SignInAsync(server, "alice");
        var cut = alice.Render<Contacts>();

        cut.Sees("No contacts yet");
        await cut.Tab("Find");
        // The typed username has spaces on both sides, and the search must still find bob.
        await cut.Find("input[placeholder=Username]").ChangeAsync(new() { Value = " bob " });
        cut.Button("Find").Click();
        cut.Sees("@bob");
        cut.Button("Add").Click();

        cut.WaitForAssertion(() => Assert.Contains("Contact added: bob is now in your address book.", alice.Toasts));
        // Once bob is added, his result button is relabelled Already added and disabled.
        Assert.True(cut.Button("Already added").HasAttribute("disabled"));
        await cut.Tab("Contacts");
        cut.WaitForAssertion(() => Assert.Equal("bob", cut.Find(".contact-name").TextContent));
    }

    [Fact]
    public async Task Invite_link_is_created_and_copied()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        var cut = alice.Render<Contacts>();

        await cut.Tab("Invite");
        cut.Button("Create invite link").Click();
        cut.WaitForAssertion(() => Assert.Contains("Invite link created: Share it with the person you want to add.", alice.Toasts));
        var link = cut.WaitForElement("input[readonly]").GetAttribute("value")!;
        Assert.StartsWith("http://localhost/chat/invite/", link);
        Assert.Equal("alice", (await bob.Rest.PreviewInviteAsync(Uri.UnescapeDataString(link.Split('/')[^1])))?.IssuerDisplayName);
        cut.Button("Copy link").Click();

        cut.WaitForAssertion(() => Assert.Contains("Copied: ", alice.Toasts));
        // The clipboard write receives exactly the link shown in the read-only field.
        Assert.Equal(link, alice.JSInterop.VerifyInvoke("navigator.clipboard.writeText").Arguments.Single());
    }

    [Fact]
    public async Task Checks_blank_and_unknown_usernames_and_a_contact_without_a_chat_device()
    {
        await using var server = await TestChatServer.StartAsync();
        // carol signs in but, unlike bob in the other tests, is never started, and the page
        // reports her as having no chat device.
        await using var carol = await server.SignInAsync("carol");
        await carol.Rest.UpdateMyProfileAsync(null, isDiscoverable: true);
        await using var alice = await Browser.SignInAsync(server, "alice");
        await alice.Get<ChatRestClient>().AddContactAsync(carol.UserId);
        var cut = alice.Render<Contacts>();

        cut.Button("Start chat").Click();
        cut.WaitForAssertion(() => Assert.Contains("No chat device yet: carol hasn't signed in to chat from any device yet. Once they do, you'll be able to start a conversation.", alice.Toasts));
        // The path stays at /, so Start chat did not navigate.
        Assert.Equal("/", alice.Path);

        await cut.Tab("Find");
        await cut.Find("input[placeholder=Username]").ChangeAsync(new() { Value = "nobody" });
        cut.Button("Find").Click();
        cut.Sees("No discoverable user found by that exact username.");
        await cut.Find("input[placeholder=Username]").ChangeAsync(new() { Value = "  " });
        // A username made only of whitespace leaves Find disabled.
        Assert.True(cut.Button("Find").HasAttribute("disabled"));
    }
}

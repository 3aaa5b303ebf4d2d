/*
 * Renders the invite page for a given token and checks each outcome. A new invite is previewed and
 * accepted, and cancelling leaves both books as they were. A token from someone already in the
 * book offers to open the chat, and a blank or unknown token reads as invalid.
 */
using Bunit;
using SelviVia.Client.Pages;
using SelviVia.Client.Services;
using SelviVia.Tests.Server;
using Xunit;

namespace SelviVia.Tests.Pages;

/// <summary>/chat/invite/{token}: the invite preview and its answers.</summary>
public class InviteAcceptPageTests
{
    [Fact]
    public async Task Shows_who_invites_and_accept_adds_each_to_the_others_book()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        var invite = await bob.Rest.CreateInviteAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");

        // The token reaches the page only as its Token parameter.
        var cut = alice.Render<InviteAccept>(p => p.Add(x => x.Token, invite!.Token));
        cut.Sees("bob wants to add you as a chat contact.");
        cut.Button("Accept").Click();

        cut.WaitForAssertion(() => Assert.Equal("/chat/contacts", alice.Path));
        Assert.Contains("Contact added: bob is now in your address book.", alice.Toasts);
        // Accepting is two-sided, so bob's book now holds alice as its single contact.
        Assert.Equal(alice.UserId, Assert.Single(await bob.Rest.ListContactsAsync()).ContactUserId);
    }

    [Fact]
    public async Task Cancel_and_open_chat_for_a_known_contact_go_back_to_chat()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");

        var first = (await bob.Rest.CreateInviteAsync())!.Token;
        var cut = alice.Render<InviteAccept>(p => p.Add(x => x.Token, first));
        cut.Button("Cancel").Click();
        cut.WaitForAssertion(() => Assert.Equal("/chat", alice.Path));
        // Cancelling adds nobody to bob's book.
        Assert.Empty(await bob.Rest.ListContactsAsync());

        // Accepting the first token through the service makes them contacts, so bob's second
        // invite is recognised as coming from a known contact.
        await alice.Get<ChatRestClient>().AcceptInviteAsync(first);
        var second = (await bob.Rest.CreateInviteAsync())!.Token;
        // The address is set to the second invite's URL before the page is rendered for that
        // token.
        alice.Get<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo("/chat/invite/" + second);
        var known = alice.Render<InviteAccept>(p => p.Add(x => x.Token, second));
        known.Sees("bob is already in your address book — nothing to do.");
        known.Button("Open chat").Click();
        known.WaitForAssertion(() => Assert.Equal("/chat", alice.Path));
    }

    [Fact]
    public async Task Blank_or_unknown_token_shows_the_link_as_invalid()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");

        // A whitespace token and an unknown token take the same invalid-link path, each with its
        // own render.
        foreach (var token in new[] { " ", "no-such-token" })
        {
            var cut = alice.Render<InviteAccept>(p => p.Add(x => x.Token, token));
            cut.Sees("That invite link is invalid or has expired. Ask the sender for a new one.");
            cut.Button("Back to chat").Click();
            cut.WaitForAssertion(() => Assert.Equal("/chat", alice.Path));
        }
    }
}

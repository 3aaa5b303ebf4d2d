/*
 * Tests the settings page, which covers username discoverability and local message retention, and
 * the export page. The export page gathers history from this browser's persistence store and, when
 * the switch allows it, from the server. The retention tests load the secret key first, then write
 * confirmed messages straight into the store and flush them before rendering. They then check
 * toasts, the stored choice and what is left in the store. The export tests read the files passed
 * to the triggerDownload JS call.
 */
using Bunit;
using SelviVia.Client.Pages;
using SelviVia.Client.Services;
using SelviVia.Tests.Server;
using Xunit;

namespace SelviVia.Tests.Pages;

/// <summary>/chat/settings (discoverability, local retention) and /chat/export.</summary>
public class SettingsAndExportPageTests
{
    [Fact]
    public async Task Settings_saves_discoverability_so_others_find_the_user_and_links_to_export_and_chat()
    {
        await using var server = await TestChatServer.StartAsync();
        // bob only needs REST lookups here, so his client is never started on the hub.
        await using var bob = await server.SignInAsync("bob");
        await using var alice = await Browser.SignInAsync(server, "alice");
        var cut = alice.Render<Settings>();

        cut.Sees("Off — only invite links can add you.", "Your username (alice)");
        // Save stays disabled until the switch changes the current value.
        Assert.True(cut.Button("Save discoverability").HasAttribute("disabled"));
        cut.Find(".rz-switch").Click();
        cut.Sees("On — your username is findable.");
        cut.Button("Save discoverability").Click();

        cut.WaitForAssertion(() => Assert.Contains("Discoverability saved: Other users can now find you by your exact username.", alice.Toasts));
        // After saving, bob's exact lookup of alice resolves to her user id.
        Assert.Equal(alice.UserId, (await bob.Rest.LookupUsernameAsync("alice"))?.UserId);
        cut.Button("Export chat history").Click();
        cut.WaitForAssertion(() => Assert.Equal("/chat/export", alice.Path));
        cut.Button("Back to chat").Click();
        cut.WaitForAssertion(() => Assert.Equal("/chat", alice.Path));
    }

    [Fact]
    public async Task Settings_retention_saves_evicts_older_messages_and_resets_to_default()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        await alice.Get<WasmSecretKeyProvider>().EnsureLoadedAsync();
        var store = alice.Get<ChatPersistenceStore>();
        var peer = Guid.NewGuid();
        // Writes one message 40 days old and one 1 day old, on either side of the 30-day cutoff
        // picked below.
        foreach (var (text, age) in new[] { ("old", 40), ("recent", 1) })
            store.SaveConfirmedMessage(peer, new MessageBubble(Guid.NewGuid(), null, peer, "Ann", text, DateTime.UtcNow.AddDays(-age), MessageStatus.Received, IsOwn: false));
        await store.FlushAsync();
        var cut = alice.Render<Settings>();

        cut.Sees("Off — keep everything");
        cut.Pick("30 days");
        cut.FindAll("button").First(b => b.TextContent.Trim().EndsWith("Save")).Click();

        // Saving 30 days removes only the 40-day-old row, so exactly 1 stale row is reported.
        cut.WaitForAssertion(() => Assert.Contains("Chat settings saved: Local retention set to 30 days. Evicted 1 stale message row.", alice.Toasts));
        Assert.Equal("recent", Assert.Single((await store.LoadAllAsync()).MessagesByConversation[peer]).Plaintext);
        // The choice is stored as explicit with 30 days. Reset to default then clears the explicit
        // flag.
        Assert.Equal((true, 30), await alice.Get<ChatPersistenceSettingsStore>().TryGetExplicitChoiceAsync());
        var reopened = alice.Render<Settings>();
        reopened.Button("Reset to default").Click();
        reopened.WaitForAssertion(() => Assert.Contains("Reset to default: This browser will use the deployment default retention.", alice.Toasts));
        Assert.False((await alice.Get<ChatPersistenceSettingsStore>().TryGetExplicitChoiceAsync()).Item1);
    }

    [Fact]
    public async Task Settings_custom_retention_must_be_1_to_3650_days()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        await alice.Get<WasmSecretKeyProvider>().EnsureLoadedAsync();
        var cut = alice.Render<Settings>();
        cut.Sees("Off — keep everything");

        cut.Pick("Custom");
        cut.Sees("days (1–3650)");
        // Out-of-range input is clamped, 0 to 1 and 3651 to 3650, and Save stays enabled after
        // each change.
        foreach (var (typed, kept) in new[] { ("0", "1"), ("3651", "3650") })
        {
            cut.Find("input[placeholder=days]").Change(typed);
            Assert.Equal(kept, cut.Find("input[placeholder=days]").GetAttribute("value"));
            Assert.False(cut.FindAll("button").First(b => b.TextContent.Trim().EndsWith("Save")).HasAttribute("disabled"));
        }
    }

    [Fact]
    public async Task Export_builds_from_this_browser_and_the_server_and_downloads_both_files()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var bob = await (await server.SignInAsync("bob")).StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        var chat = alice.OpenChat();
        // The message bob sends is shown and flushed, so the local store holds one message for the
        // export.
        await bob.Hub.SendDirectMessageAsync(alice.DeviceId, "for the record");
        chat.Sees("for the record");
        await alice.Get<ChatPersistenceStore>().FlushAsync();

        var cut = alice.Render<Export>();
        cut.Button("Prepare export").Click();

        cut.Sees("Your export is ready", "messages exported");
        Assert.StartsWith("Export ready: 1 message(s) ready", Assert.Single(alice.Toasts));
        cut.Button("Download transcript (HTML)").Click();
        cut.Button("Download data (JSON)").Click();
        // In each recorded triggerDownload call, the file name is the first argument and the bytes
        // are the third. The names carry an 8-digit date and a 6-digit time.
        var files = alice.JSInterop.Invocations["selviViaAttachments.triggerDownload"].Select(i => i.Arguments).ToList();
        Assert.Equal(2, files.Count);
        Assert.Matches(@"^selvivia-transcript-\d{8}-\d{6}\.html$", (string)files[0][0]!);
        Assert.Matches(@"^selvivia-export-\d{8}-\d{6}\.json$", (string)files[1][0]!);
        // Decoded as UTF-8, both the HTML transcript and the JSON data contain the message text.
        Assert.All(files, f => Assert.Contains("for the record", System.Text.Encoding.UTF8.GetString((byte[])f[2]!)));
        cut.Button("Back to chat").Click();
        cut.WaitForAssertion(() => Assert.Equal("/chat", alice.Path));
    }

    [Fact]
    public async Task Export_server_check_can_be_turned_off_and_is_off_without_a_backend()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        var cut = alice.Render<Export>();

        // With the switch turned off, the export is still prepared, and the server-held history is
        // listed as not read.
        cut.Find(".rz-switch").Click();
        cut.Button("Prepare export").Click();
        cut.Sees("Your export is ready", "Server-held history that could not be read during this export.");

        await using var unconfigured = new Browser("", "any-token");
        var off = unconfigured.Render<Export>();
        off.Sees("The chat backend is not configured in this deployment, so only locally stored history can be exported.");
        // Without a backend, the server switch is rendered disabled.
        Assert.Contains("rz-state-disabled", off.Find(".rz-switch").ClassName);
    }
}

using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Radzen;
using SelviVia.Client.Services;
using SelviVia.Tests.Server;
using SelviVia.Tests.Support;
using Xunit;
using ChatPage = SelviVia.Client.Pages.Index;

namespace SelviVia.Tests.Pages;

/// <summary>
/// One browser showing the module's pages: bunit with the host's registrations (AddSelviViaChat, Radzen,
/// a Passport token) over an in-memory store; JS calls other than the store's go to bunit, in loose mode.
/// </summary>
internal sealed class Browser : BunitContext
{
    static Browser() => DefaultWaitTimeout = TimeSpan.FromSeconds(10);

    public Browser(string baseUrl, string? token, Guid userId = default)
    {
        UserId = userId;
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddRadzenComponents();
        Services.AddChatModule(baseUrl, token, Kv, JSInterop.JSRuntime);
    }

    public static async Task<Browser> SignInAsync(TestChatServer server, string username)
    {
        var session = await server.PassportSignInAsync(username);
        return new Browser(server.BaseUrl, session.AccessToken, session.UserId);
    }

    public Guid UserId { get; }
    public InMemoryBrowserKv Kv { get; } = new();
    public Guid DeviceId => Get<IChatLocalDevice>().DeviceId;
    public string Path => new Uri(Get<NavigationManager>().Uri).PathAndQuery;

    /// <summary>The toasts shown so far, as "summary: detail".</summary>
    public List<string> Toasts => Get<NotificationService>().Messages.Select(m => $"{m.Summary}: {m.Detail}").ToList();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Opens /chat, through the contact deep link to <paramref name="peer"/> when given, and waits for the live connection.</summary>
    public IRenderedComponent<ChatPage> OpenChat(TestChatClient? peer = null, string label = "Bob")
    {
        if (peer is not null)
            Get<NavigationManager>().NavigateTo($"/chat?peer={peer.Device.DeviceId}&user={peer.UserId}&label={label}");
        var cut = Render<ChatPage>();
        cut.WaitForAssertion(() => Assert.True(Get<ChatHubConnection>().IsConnected));
        if (peer is not null) cut.WaitForElement("textarea");
        return cut;
    }
}

internal static class PageExtensions
{
    /// <summary>The text the page shows.</summary>
    public static string Text<T>(this IRenderedComponent<T> cut) where T : IComponent =>
        string.Concat(cut.Nodes.Select(n => n.TextContent));

    /// <summary>Waits until the page shows every one of <paramref name="texts"/>.</summary>
    public static void Sees<T>(this IRenderedComponent<T> cut, params string[] texts) where T : IComponent =>
        cut.WaitForAssertion(() => Assert.All(texts, t => Assert.True(cut.Text().Contains(t), $"\"{t}\" not in: {cut.Text().ReplaceLineEndings(" ")}")));

    /// <summary>Waits for the first button whose text contains <paramref name="label"/> or whose title is it
    /// (tab headers, which Radzen also renders as buttons, are not counted: see <see cref="PageActions.Tab"/>).</summary>
    public static IElement Button<T>(this IRenderedComponent<T> cut, string label) where T : IComponent
    {
        IElement? found = null;
        cut.WaitForAssertion(() => Assert.True((found = cut.FindAll("button:not([role=tab])")
            .FirstOrDefault(b => b.GetAttribute("title") == label || b.TextContent.Contains(label))) is not null, $"No button {label} in: {cut.Text()}"));
        return found!;
    }
}

internal static class PageActions
{
    /// <summary>Clicks the tab headed <paramref name="label"/> (Radzen renders each header as a button with role "tab")
    /// and waits until the switch, with the renders it causes, is done.</summary>
    public static Task Tab<T>(this IRenderedComponent<T> cut, string label) where T : IComponent =>
        cut.FindAll(".rz-tabview-nav [role=tab]").Single(t => t.QuerySelector(".rz-tabview-title")?.TextContent == label).ClickAsync(new());

    /// <summary>Answers every confirm dialog with <paramref name="answer"/>, recording the titles asked.</summary>
    public static List<string> AnswerDialogs(this Browser browser, bool answer)
    {
        var titles = new List<string>();
        var dialogs = browser.Get<DialogService>();
        dialogs.OnOpen += (title, _, _, _) =>
        {
            titles.Add(title);
            _ = Task.Run(() => dialogs.Close(answer));
        };
        return titles;
    }
}

internal static class RadioActions
{
    /// <summary>Picks the radio item labelled <paramref name="label"/>.</summary>
    public static void Pick<T>(this IRenderedComponent<T> cut, string label) where T : IComponent =>
        // Found and clicked inside the renderer's dispatcher, so no render can stale the handler in between.
        cut.InvokeAsync(() =>
        {
            var item = cut.FindAll(".rz-radio-btn").First(i => i.TextContent.Contains(label));
            foreach (var target in new[] { item.QuerySelector(".rz-radiobutton-box"), item.QuerySelector(".rz-radiobutton"), item })
            {
                try { target?.Click(); return; }
                catch (MissingEventHandlerException) { }
            }
            throw new InvalidOperationException("No clickable radio " + label);
        }).GetAwaiter().GetResult();
}

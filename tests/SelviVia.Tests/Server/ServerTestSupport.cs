using System.Collections.Concurrent;
using System.Net.Http.Json;
using ChatServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SelviVia.Client.Services;
using SelviVia.Crypto.Sessions;
using SelviVia.Tests.Support;
using Xunit;

namespace SelviVia.Tests.Server;

/// <summary>The stand-in server, started in the test on 127.0.0.1 with a free port.</summary>
internal sealed class TestChatServer : IAsyncDisposable
{
    private TestChatServer(WebApplication app)
    {
        App = app;
        BaseUrl = app.Urls.First();
    }

    public WebApplication App { get; }
    public string BaseUrl { get; }

    /// <summary>Starts the server; <paramref name="args"/> adds settings such as seeded groups.</summary>
    public static async Task<TestChatServer> StartAsync(params string[] args)
    {
        var app = Program.BuildApp(["--urls=http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        return new TestChatServer(app);
    }

    /// <summary>Signs in through the stand-in Passport and builds a module client for a new browser.</summary>
    public async Task<TestChatClient> SignInAsync(string username)
    {
        var session = await PassportSignInAsync(username);
        return new TestChatClient(BaseUrl, session.AccessToken, session.UserId);
    }

    /// <summary>Signs in through the stand-in Passport: a new token for <paramref name="username"/>.</summary>
    public async Task<SignInResponse> PassportSignInAsync(string username)
    {
        using var http = new HttpClient();
        var resp = await http.PostAsJsonAsync(BaseUrl + "/passport/sign-in", new { username });
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<SignInResponse>())!;
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

/// <summary>
/// One browser: the module's services from AddSelviViaChat over its own in-memory key-value store,
/// with a Passport token provider that returns <see cref="Token"/>.
/// </summary>
internal sealed class TestChatClient : IAsyncDisposable
{
    private readonly ServiceProvider _services;

    public TestChatClient(string baseUrl, string token, Guid userId)
    {
        Token = token;
        UserId = userId;
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddChatModule(baseUrl, token, new InMemoryBrowserKv());
        _services = services.BuildServiceProvider();

        Hub.OnDirectMessageReceived += m => Add(Direct, m);
        Hub.OnGroupMessageReceived += m => Add(Group, m);
        Hub.OnMessageReadByPeer += e => Add(Reads, e);
        Hub.OnTypingIndicatorReceived += e => Add(Typing, e);
    }

    public string Token { get; }
    public Guid UserId { get; }
    public ChatRestClient Rest => _services.GetRequiredService<ChatRestClient>();
    public ChatHubConnection Hub => _services.GetRequiredService<ChatHubConnection>();
    public DeviceProvisioningService Device => _services.GetRequiredService<DeviceProvisioningService>();
    public SignalSessionManager Sessions => _services.GetRequiredService<SignalSessionManager>();
    public ConcurrentQueue<DecryptedDirectMessage> Direct { get; } = new();
    public ConcurrentQueue<DecryptedGroupMessage> Group { get; } = new();
    public ConcurrentQueue<PeerReadEvent> Reads { get; } = new();
    public ConcurrentQueue<TypingIndicatorEvent> Typing { get; } = new();

    /// <summary>Registers the device's key bundle and connects the hub, as the /chat page does.</summary>
    public async Task<TestChatClient> StartAsync()
    {
        await Device.EnsureDeviceAsync();
        Assert.True(await Hub.ConnectAsync());
        return this;
    }

    /// <summary>A second hub connection of this browser (same sessions and stores), not yet connected.</summary>
    public ChatHubConnection NewHubConnection() => ActivatorUtilities.CreateInstance<ChatHubConnection>(_services);

    /// <summary>Waits up to ten seconds for an item matching <paramref name="match"/>.</summary>
    public static async Task<T> WaitForAsync<T>(ConcurrentQueue<T> queue, Func<T, bool> match)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            var found = queue.FirstOrDefault(match);
            if (found is not null) return found;
            await Task.Delay(20);
        }
        throw new TimeoutException($"No matching {typeof(T).Name} arrived.");
    }

    public async ValueTask DisposeAsync() => await _services.DisposeAsync();

    private static Task Add<T>(ConcurrentQueue<T> queue, T item)
    {
        queue.Enqueue(item);
        return Task.CompletedTask;
    }
}

/*
 * Checks two pages. The devices page registers this browser's chat device with the server and can
 * register it again. The playground works with no backend and no token.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using SelviVia.Client.Pages;
using SelviVia.Client.Services;
using SelviVia.Tests.Server;
using Xunit;

namespace SelviVia.Tests.Pages;

/// <summary>/chat/devices (this browser's chat identity) and the /chat/playground smoke test.</summary>
public class DevicesAndPlaygroundPageTests
{
    [Fact]
    public async Task Devices_registers_this_browser_and_re_registers_on_request()
    {
        await using var server = await TestChatServer.StartAsync();
        await using var alice = await Browser.SignInAsync(server, "alice");
        var state = server.App.Services.GetRequiredService<ChatServer.ServerState>();
        // Reads the server's RegisteredAt for alice's device under the state's Gate lock.
        // Re-registering must move it later than the first reading.
        DateTime RegisteredAt() { lock (state.Gate) return state.Devices[alice.DeviceId].RegisteredAt; }

        var cut = alice.Render<Devices>();
        cut.Sees("Device registered with chat backend.", alice.DeviceId.ToString(), "Safety number");
        var first = RegisteredAt();
        cut.Button("Re-register this device").Click();

        cut.WaitForAssertion(() => Assert.True(RegisteredAt() > first));
        cut.Sees("Re-register this device");
        Assert.Empty(cut.FindAll(".rz-alert-danger, .rz-danger"));
    }

    [Fact]
    public async Task Playground_bootstraps_the_seed_round_trips_a_key_and_computes_a_safety_number()
    {
        await using var browser = new Browser("", token: null);
        var cut = browser.Render<Playground>();

        // Generate stays disabled until Bootstrap has put a 32-byte master seed into the browser's
        // in-memory key-value store.
        Assert.True(cut.Button("Generate & round-trip").HasAttribute("disabled"));
        cut.Button("Bootstrap").Click();
        cut.Sees("Master seed length: 32 bytes (cached in memory)");
        Assert.Equal(32, browser.Kv.Bytes["chat.masterSeed"].Length);
        cut.Button("Generate & round-trip").Click();
        cut.Sees("OK — decrypted bytes match generated private bytes");
        cut.Button("Compute").Click();
        cut.Sees("Safety number (self-paired): ");
    }
}

/*
 * Checks that the module's registration, plus what a host and Blazor supply, can build every
 * service its components inject. The first test reflects over every non-abstract component type in
 * the module assembly and collects the types of its [Inject] properties, then resolves each one
 * from a scope. The second checks that interface aliases return the same instance as their
 * concrete types, and that configuration values bind into the options objects. Both tests build
 * the same host through BuildHost, with scope and build validation on.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Radzen;
using SelviVia.Client.Services;
using SelviVia.Crypto;
using SelviVia.Crypto.Server;
using SelviVia.Crypto.Stores;
using Xunit;

namespace SelviVia.Tests.Start;

/// <summary>
/// AddSelviViaChat, with what a host and Blazor add, resolves every type the module's pages and
/// components inject.
/// </summary>
public class RegistrationTests
{
    [Fact]
    public async Task EveryInjectedTypeResolves()
    {
        await using var provider = BuildHost();
        // ValidateScopes is on, so scoped services must be resolved from a scope; resolving them
        // from the root provider would throw.
        await using var scope = provider.CreateAsyncScope();

        // The module assembly is located through ChatStore, one of its types.
        var injected = typeof(ChatStore).Assembly.GetTypes()
            .Where(t => typeof(IComponent).IsAssignableFrom(t) && !t.IsAbstract)
            .SelectMany(InjectedTypes)
            .Distinct()
            .ToList();
        // These two checks confirm that the reflection actually found injected types, so an empty
        // list cannot pass the loop below vacuously.
        Assert.Contains(typeof(DeviceProvisioningService), injected);
        Assert.Contains(typeof(IChatLocalDevice), injected);

        var failures = new List<string>();
        foreach (var type in injected)
        {
            // GetService returns null for a type that is not registered but throws when a
            // registered type's dependencies fail, so both outcomes are collected, and all
            // failures are reported together instead of stopping at the first.
            try
            {
                if (scope.ServiceProvider.GetService(type) is null)
                    failures.Add($"{type}: not registered");
            }
            catch (Exception ex)
            {
                failures.Add($"{type}: {ex.Message}");
            }
        }
        Assert.Empty(failures);
    }

    [Fact]
    public async Task AliasesShareOneInstanceAndOptionsBind()
    {
        await using var provider = BuildHost();

        // Each pair must be the very same object. Otherwise state kept by one alias, such as the
        // local device or the store, would diverge from the other.
        Assert.Same(provider.GetRequiredService<DeviceProvisioningService>(), provider.GetRequiredService<IChatLocalDevice>());
        Assert.Same(provider.GetRequiredService<ChatStore>(), provider.GetRequiredService<IBrowserKv>());
        Assert.Same(provider.GetRequiredService<WasmSecretKeyProvider>(), provider.GetRequiredService<ISecretKeyProvider>());
        Assert.Same(provider.GetRequiredService<ChatRestClient>(), provider.GetRequiredService<IChatKeyServerClient>());
        Assert.Equal("http://127.0.0.1:5080", provider.GetRequiredService<ChatOptions>().ApiBaseUrl);
        // Chat:MaxMessageAgeDays is the string "30" in configuration and binds to a TimeSpan of 30
        // days.
        Assert.Equal(TimeSpan.FromDays(30), provider.GetRequiredService<ChatPersistenceOptions>().MaxMessageAge);
    }

    /// <summary>The services a host has: Blazor's, its own Passport token provider, Radzen's and the module's.</summary>
    private static ServiceProvider BuildHost()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Chat:ApiBaseUrl"] = "http://127.0.0.1:5080",
                ["Chat:MaxMessageAgeDays"] = "30",
            })
            .Build();

        var services = new ServiceCollection();
        services.AddLogging();
        // These three are what a Blazor host and the host app would register; the module expects
        // them to be present.
        services.AddSingleton<IJSRuntime, TestJsRuntime>();
        services.AddSingleton<NavigationManager, TestNavigationManager>();
        services.AddSingleton<IPassportTokenProvider, TestPassport>();
        services.AddRadzenComponents();
        services.AddSelviViaChat(configuration);
        // ValidateOnBuild makes building fail if any registration cannot be constructed, even one
        // that no component injects.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
    }

    private static IEnumerable<Type> InjectedTypes(Type component)
    {
        // The walk climbs the base-type chain with DeclaredOnly, so each property is read once,
        // from the class that declares it, and private injected properties of base components are
        // found too.
        for (var t = component; t is not null && t != typeof(object); t = t.BaseType)
        {
            foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (p.GetCustomAttribute<InjectAttribute>() is not null)
                    yield return p.PropertyType;
            }
        }
    }

    /// <summary>Stands in for Blazor's JS runtime; resolving services never calls it.</summary>
    private sealed class TestJsRuntime : IJSRuntime
    {
        /// <summary>
        /// Any JS call during resolution throws, so the test fails if building a service invokes
        /// JavaScript.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            throw new NotSupportedException(identifier);

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
            throw new NotSupportedException(identifier);
    }

    /// <summary>Stands in for the NavigationManager Blazor supplies.</summary>
    private sealed class TestNavigationManager : NavigationManager
    {
        /// <summary>
        /// NavigationManager must be initialized with base and current URIs before anything reads
        /// them.
        /// </summary>
        public TestNavigationManager() => Initialize("http://localhost/", "http://localhost/");
    }

    /// <summary>Stands in for the host's Passport token provider: never signed in.</summary>
    private sealed class TestPassport : IPassportTokenProvider
    {
        /// <summary>
        /// No token and no session, so services resolve as they would for a signed-out user.
        /// </summary>
        public Task<string?> GetAccessTokenAsync() => Task.FromResult<string?>(null);
        public Task<bool> HasSessionAsync() => Task.FromResult(false);
    }
}

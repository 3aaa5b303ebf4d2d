/*
 * Registers the module's services the way a host would, but over an in-memory store. Configuration
 * carries only the API base URL. A fixed token provider answers Passport calls. A JS runtime
 * answers ChatStore's calls from the given store and passes any other call on or throws.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using SelviVia.Client.Services;
using SelviVia.Crypto.Stores;

namespace SelviVia.Tests.Support;

/// <summary>The module's services for one browser as a host registers them, over an in-memory store.</summary>
public static class ModuleServices
{
    /// <summary>
    /// AddSelviViaChat with <c>Chat:ApiBaseUrl</c> = <paramref name="baseUrl"/>; a Passport signed in with
    /// <paramref name="token"/> (no session when null); <paramref name="kv"/> as the store, and a JS runtime
    /// that answers ChatStore's <c>dralatecChatStore.*</c> calls from it and passes other calls to
    /// <paramref name="otherJs"/>.
    /// </summary>
    public static IServiceCollection AddChatModule(
        this IServiceCollection services, string baseUrl, string? token, InMemoryBrowserKv kv, IJSRuntime? otherJs = null)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Chat:ApiBaseUrl"] = baseUrl })
            .Build();
        // A null token gives a provider that returns no token and reports no session.
        services.AddSingleton<IPassportTokenProvider>(new FixedPassport(token));
        services.AddSingleton<IJSRuntime>(new KvJsRuntime(kv, otherJs));
        services.AddSelviViaChat(configuration);
        // Registered after AddSelviViaChat, so single-service resolution of IBrowserKv returns
        // this store, the same one the JS runtime reads and writes.
        services.AddSingleton<IBrowserKv>(kv);
        return services;
    }

    private sealed class FixedPassport(string? token) : IPassportTokenProvider
    {
        public Task<string?> GetAccessTokenAsync() => Task.FromResult(token);
        public Task<bool> HasSessionAsync() => Task.FromResult(token is not null);
    }

    private sealed class KvJsRuntime(IBrowserKv kv, IJSRuntime? otherJs) : IJSRuntime
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            InvokeAsync<TValue>(identifier, CancellationToken.None, args);

        public async ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
        {
            // The first argument is the key for the store calls, or null when there are no
            // arguments or the first one is not a string.
            var key = args is { Length: > 0 } ? args[0] as string : null;
            object? result = identifier switch
            {
                "eval" => true,
                "dralatecChatStore.getBytes" => await kv.GetBytesAsync(key!),
                "dralatecChatStore.putBytes" => await Done(kv.PutBytesAsync(key!, (byte[])args![1]!)),
                "dralatecChatStore.getString" => await kv.GetStringAsync(key!),
                "dralatecChatStore.putString" => await Done(kv.PutStringAsync(key!, (string)args![1]!)),
                "dralatecChatStore.randomBytes" => RandomNumberGenerator.GetBytes((int)args![0]!),
                _ when otherJs is not null => await otherJs.InvokeAsync<TValue>(identifier, cancellationToken, args),
                _ => throw new NotSupportedException(identifier),
            };
            // Put calls yield null through Done, so the caller gets default(TValue). A result of
            // another type also becomes default instead of throwing.
            return result is TValue value ? value : default!;
        }

        /// <summary>
        /// Awaits a put so that it completes, then gives the switch an object value.
        /// </summary>
        private static async Task<object?> Done(Task task)
        {
            await task;
            return null;
        }
    }
}

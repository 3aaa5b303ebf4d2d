using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SelviVia.Crypto;
using SelviVia.Crypto.Server;
using SelviVia.Crypto.Sessions;
using SelviVia.Crypto.Stores;

namespace SelviVia.Client.Services;

/// <summary>
/// The chat module's start: the one registration a host calls.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Binds <see cref="ChatOptions"/> from the <c>Chat</c> section and <see cref="ChatPersistenceOptions"/>
    /// from <c>Chat:MaxMessageAgeDays</c>, and registers every service the pages and components inject,
    /// as singletons. The host supplies <see cref="IPassportTokenProvider"/> and, optionally,
    /// <see cref="IChatSignInPrompt"/>.
    /// </summary>
    public static IServiceCollection AddSelviViaChat(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("Chat");

        var options = new ChatOptions();
        section.Bind(options);
        services.AddSingleton(options);

        // Zero, negative or missing days mean no deployment default (keep forever).
        var maxAgeDays = section.GetValue<int?>("MaxMessageAgeDays");
        services.AddSingleton(new ChatPersistenceOptions
        {
            MaxMessageAge = maxAgeDays is int days && days > 0 ? TimeSpan.FromDays(days) : null,
        });

        services.AddSingleton<ChatStore>();
        services.AddSingleton<IBrowserKv>(sp => sp.GetRequiredService<ChatStore>());
        services.AddSingleton<WasmSecretKeyProvider>();
        services.AddSingleton<ISecretKeyProvider>(sp => sp.GetRequiredService<WasmSecretKeyProvider>());

        services.AddSingleton<WasmIdentityKeyStore>();
        services.AddSingleton<WasmPreKeyStore>();
        services.AddSingleton<WasmSessionStore>();
        services.AddSingleton<WasmIdentityTrustStore>();
        services.AddSingleton<SignalSessionManager>();

        // ChatRestClient sends absolute URLs built from ChatOptions.ApiBaseUrl, so its own HttpClient
        // needs no base address.
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<ChatRestClient>(sp, new HttpClient()));
        services.AddSingleton<IChatKeyServerClient>(sp => sp.GetRequiredService<ChatRestClient>());

        // One instance: /chat/devices injects the class, the other pages the interface.
        services.AddSingleton<DeviceProvisioningService>();
        services.AddSingleton<IChatLocalDevice>(sp => sp.GetRequiredService<DeviceProvisioningService>());

        services.AddSingleton<ChatHubConnection>();
        services.AddSingleton<ChatStateService>();
        services.AddSingleton<ChatPersistenceStore>();
        services.AddSingleton<ChatPersistenceSettingsStore>();

        return services;
    }
}

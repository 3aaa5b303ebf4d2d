// Stand-in for the SelviVia backend (REST under api/v1/ and the SignalR hub /hubs/chat) and for the
// CalroDor Passport sign-in (POST /passport/sign-in), neither of which is available. Written from the
// module's callers; everything is kept in memory and lost when the process exits. It also serves the
// example host (example/), so one command starts everything.
using System.Text.Json;
using System.Text.Json.Serialization;
using ChatServer;
using Microsoft.AspNetCore.Authentication;

var app = Program.BuildApp(args);
app.Run();

/// <summary>Entry point of the stand-in server.</summary>
public partial class Program
{
    /// <summary>
    /// Builds the app from <paramref name="args"/> and appsettings.json (listen URL <c>Urls</c>, seeded
    /// <c>Groups</c>); tests call it with <c>--urls=http://127.0.0.1:0</c>.
    /// </summary>
    public static WebApplication BuildApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Serves the example host's WebAssembly files from the build output in any environment.
        builder.WebHost.UseStaticWebAssets();

        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)));
        builder.Services.AddSingleton<ServerState>();
        builder.Services.AddAuthentication(PassportAuthHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, PassportAuthHandler>(PassportAuthHandler.SchemeName, null);
        builder.Services.AddAuthorization();
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 1024 * 1024);

        var app = builder.Build();
        app.Services.GetRequiredService<ServerState>(); // seeds the groups now

        app.UseBlazorFrameworkFiles();
        app.UseStaticFiles();
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapPassport();
        app.MapRestApi();
        app.MapHub<ChatHub>("/hubs/chat").RequireAuthorization();
        app.MapFallbackToFile("index.html");

        return app;
    }
}

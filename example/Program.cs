using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Radzen;
using SelviVia.Client.Services;
using SelviVia.Example;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

builder.Services.AddRadzenComponents();
builder.Services.AddSelviViaChat(builder.Configuration);

// The stand-in Passport supplies the token, the sign-in prompt and the authentication state.
builder.Services.AddSingleton<StandInPassport>();
builder.Services.AddSingleton<IPassportTokenProvider>(sp => sp.GetRequiredService<StandInPassport>());
builder.Services.AddSingleton<IChatSignInPrompt>(sp => sp.GetRequiredService<StandInPassport>());
builder.Services.AddSingleton<AuthenticationStateProvider>(sp => sp.GetRequiredService<StandInPassport>());
builder.Services.AddAuthorizationCore();
builder.Services.AddCascadingAuthenticationState();

var host = builder.Build();

// The encrypted stores need the master seed before anything reads them.
await host.Services.GetRequiredService<WasmSecretKeyProvider>().EnsureLoadedAsync();

await host.RunAsync();

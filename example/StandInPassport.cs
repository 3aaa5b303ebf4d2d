// Stand-in for the CalroDor Passport client: signs in with a username at the stand-in server's
// /passport/sign-in and keeps the token in localStorage under "passport_tokens".
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using SelviVia.Client.Services;

namespace SelviVia.Example;

/// <summary>
/// Holds the Passport token in localStorage; signed in while a token is held.
/// </summary>
public sealed class StandInPassport : AuthenticationStateProvider, IPassportTokenProvider, IChatSignInPrompt
{
    private const string StorageKey = "passport_tokens";

    private readonly IJSRuntime _js;
    private readonly NavigationManager _nav;
    private readonly ChatOptions _options;
    private readonly HttpClient _http = new();

    public StandInPassport(IJSRuntime js, NavigationManager nav, ChatOptions options)
    {
        _js = js;
        _nav = nav;
        _options = options;
    }

    /// <summary>The token and user the stand-in server returns, as kept in localStorage.</summary>
    public sealed record PassportTokens(string AccessToken, string UserId, string? Username);

    /// <summary>Signs in at the stand-in server and keeps the returned token.</summary>
    public async Task SignInAsync(string username)
    {
        var url = _options.ApiBaseUrl.TrimEnd('/') + "/passport/sign-in";
        using var response = await _http.PostAsJsonAsync(url, new { username });
        response.EnsureSuccessStatusCode();
        var tokens = await response.Content.ReadFromJsonAsync<PassportTokens>()
            ?? throw new InvalidOperationException("The sign-in response was empty.");
        await _js.InvokeVoidAsync("localStorage.setItem", StorageKey,
            JsonSerializer.Serialize(tokens with { Username = username }, JsonSerializerOptions.Web));
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    public async Task<string?> GetAccessTokenAsync() => (await ReadAsync())?.AccessToken;

    public async Task<bool> HasSessionAsync() => await ReadAsync() is not null;

    /// <summary>Sends the user to the sign-in page, returning here afterwards.</summary>
    public Task BeginSignInAsync()
    {
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
        _nav.NavigateTo("signin?returnUrl=" + Uri.EscapeDataString(_nav.ToBaseRelativePath(_nav.Uri)));
        return Task.CompletedTask;
    }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var tokens = await ReadAsync();
        var identity = tokens is null
            ? new ClaimsIdentity()
            : new ClaimsIdentity(
                [
                    new Claim(ClaimTypes.NameIdentifier, tokens.UserId),
                    new Claim(ClaimTypes.Name, tokens.Username ?? tokens.UserId),
                ],
                "Passport");
        return new AuthenticationState(new ClaimsPrincipal(identity));
    }

    private async Task<PassportTokens?> ReadAsync()
    {
        var json = await _js.InvokeAsync<string?>("localStorage.getItem", StorageKey);
        if (string.IsNullOrEmpty(json)) return null;
        var tokens = JsonSerializer.Deserialize<PassportTokens>(json, JsonSerializerOptions.Web);
        return string.IsNullOrEmpty(tokens?.AccessToken) ? null : tokens;
    }
}

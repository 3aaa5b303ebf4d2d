using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.Extensions.Logging;

using SelviVia.Core.Dtos;
using SelviVia.Crypto.Server;

namespace SelviVia.Client.Services;

/// <summary>
/// Default REST client for selvivia-server. Mints a Passport bearer via
/// <see cref="IPassportTokenProvider"/> per call and hangs it on every outgoing
/// request — the server's PassportAuth middleware expects that shape.
///
/// All endpoints are gated on <see cref="ChatOptions.Enabled"/>: when the flag
/// is false the client throws on every call so a missing backend can't silently
/// degrade into "everything fails". The one exception is <see cref="PingAsync"/>,
/// which returns a sentinel value so the UI can show a clean "offline /
/// unconfigured" message instead of an exception toast.
/// </summary>
public sealed class ChatRestClient : IChatKeyServerClient {
	private readonly HttpClient _http;
	private readonly IPassportTokenProvider _passport;
	private readonly ChatOptions _options;
	private readonly ILogger<ChatRestClient> _logger;

	public ChatRestClient(HttpClient http, IPassportTokenProvider passport, ChatOptions options, ILogger<ChatRestClient> logger) {
		_http = http;
		_passport = passport;
		_options = options;
		_logger = logger;
	}

	/// <summary>
	/// True only when the operator has wired both the flag and a base URL. Used
	/// by the UI to show "Chat backend not configured" instead of a generic
	/// error when the page is yanked open before env config has landed.
	/// </summary>
	public bool IsConfigured => _options.Enabled && !string.IsNullOrWhiteSpace(_options.ApiBaseUrl);

	/// <summary>
	/// Reachability check. Hits an authenticated endpoint so we exercise
	/// the bearer path — the same path real chat traffic goes through.
	/// Does NOT throw on unconfigured/>= 300 responses; returns
	/// the HTTP status code so the caller can decide how to render it.
	/// </summary>
	public async Task<HttpStatusCode?> PingAsync(CancellationToken ct = default) {
		// Ping is the one endpoint that checks configuration without throwing. Null here means
		// "unconfigured", not "unreachable".
		if (!IsConfigured) {
			_logger.LogDebug("Chat backend is not configured — skipping ping.");
			return null;
		}

		try {
			using var req = await BuildRequestAsync(HttpMethod.Get, "api/v1/chat/health");
			// With no token, the result is reported as 401 rather than null. Null is reserved for
			// "not configured", so the UI can tell the two states apart.
			if (req is null) return HttpStatusCode.Unauthorized; // no Passport — surfaced as auth failure in the UI
			using var resp = await _http.SendAsync(req, ct);
			return resp.StatusCode;
		} catch (Exception ex) {
			_logger.LogWarning(ex, "Chat ping failed against {ApiBaseUrl}", _options.ApiBaseUrl);
			return HttpStatusCode.ServiceUnavailable;
		}
	}

	/// <summary>
	/// POST /api/v1/chat/keys — register or refresh this device's key bundle.
	/// Requires a Passport bearer. Throws on a non-2xx response so the caller
	/// doesn't silently cache a stale OPK count or skip a fresh signed prekey.
	/// </summary>
	public async Task RegisterKeyBundleAsync(RegisterChatKeyBundleRequest request, CancellationToken ct = default) {
		ArgumentNullException.ThrowIfNull(request);
		if (!IsConfigured) {
			throw new InvalidOperationException("Chat backend is not configured (Chat:ApiBaseUrl is empty or Chat:Enabled is false).");
		}

		using var req = await BuildRequestAsync(HttpMethod.Post, "api/v1/chat/keys");
		if (req is null) {
			throw new InvalidOperationException("No Passport session available — user must sign in before registering chat keys.");
		}
		// The request must be serialized with JsonOptions so enum members are sent as camel-case
		// strings in the server's wire format.
		req.Content = JsonContent.Create(request, options: JsonOptions);

		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) {
			var body = await resp.Content.ReadAsStringAsync(ct);
			_logger.LogWarning("RegisterKeyBundle failed: HTTP {Status}. Body: {Body}", (int)resp.StatusCode, body);
			throw new HttpRequestException($"RegisterKeyBundle failed with HTTP {(int)resp.StatusCode}. Body: {body}");
		}
	}

	/// <summary>
	/// GET /api/v1/chat/keys/{rid} — fetch a remote device's published key
	/// material. Returns null on 404 so callers can render an "unknown device"
	/// state instead of treating a missing recipient as a hard error.
	/// </summary>
	public async Task<ChatKeyBundleDto?> GetKeyBundleAsync(Guid remoteDeviceId, CancellationToken ct = default) {
		if (!IsConfigured) {
			throw new InvalidOperationException("Chat backend is not configured (Chat:ApiBaseUrl is empty or Chat:Enabled is false).");
		}

		using var req = await BuildRequestAsync(HttpMethod.Get, $"api/v1/chat/keys/{remoteDeviceId:D}");
		if (req is null) {
			throw new InvalidOperationException("No Passport session available — user must sign in before fetching chat keys.");
		}

		using var resp = await _http.SendAsync(req, ct);
		// The 404 check comes before the success check. Otherwise a missing device would throw
		// instead of returning null.
		if (resp.StatusCode == HttpStatusCode.NotFound) return null;
		if (!resp.IsSuccessStatusCode) {
			var body = await resp.Content.ReadAsStringAsync(ct);
			_logger.LogWarning("GetKeyBundle({RemoteDeviceId}) failed: HTTP {Status}. Body: {Body}", remoteDeviceId, (int)resp.StatusCode, body);
			throw new HttpRequestException($"GetKeyBundle failed with HTTP {(int)resp.StatusCode}. Body: {body}");
		}

		return await resp.Content.ReadFromJsonAsync<ChatKeyBundleDto>(JsonOptions, ct);
	}

	// ---- prekey + conversation surface -----------------------

	/// <summary>
	/// GET /api/v1/chat/keys/{deviceId}/prekeys/count — count of unclaimed
	/// one-time prekeys for a device. A non-2xx response throws so the caller
	/// doesn't silently skip the top-up loop.
	/// </summary>
	public async Task<int> GetOneTimePrekeyCountAsync(Guid deviceId, CancellationToken ct = default) {
		EnsureConfigured();

		using var req = await BuildRequestAsync(HttpMethod.Get, $"api/v1/chat/keys/{deviceId:D}/prekeys/count");
		if (req is null) {
			throw new InvalidOperationException("No Passport session available — user must sign in before fetching prekey count.");
		}

		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) await ThrowFromResponseAsync(resp, $"GetOneTimePrekeyCount({deviceId})", ct);

		var body = await resp.Content.ReadFromJsonAsync<PrekeyCountResponse>(JsonOptions, ct);
		// A successful response with a null or "null" body counts as zero. That makes the caller's
		// top-up logic see an empty pool rather than an error.
		return body?.Count ?? 0;
	}

	/// <summary>
	/// POST /api/v1/chat/keys/{deviceId}/prekeys — replenish the device's OPK
	/// pool. Callers must batch unique key ids.
	/// </summary>
	public async Task UploadPrekeysAsync(Guid deviceId, IReadOnlyList<uint> ids, IReadOnlyList<string> publics, CancellationToken ct = default) {
		ArgumentNullException.ThrowIfNull(ids);
		ArgumentNullException.ThrowIfNull(publics);
		// The two lists are parallel, index for index: ids[i] pairs with publics[i]. A length
		// mismatch is rejected before any network or configuration check runs.
		if (ids.Count != publics.Count) {
			throw new ArgumentException($"ids ({ids.Count}) and publics ({publics.Count}) must be the same length.", nameof(publics));
		}
		// This early return comes before EnsureConfigured, so an empty batch succeeds even when
		// chat is unconfigured or the user is signed out.
		if (ids.Count == 0) return; // nothing to upload — no point in a round-trip

		EnsureConfigured();

		using var req = await BuildRequestAsync(HttpMethod.Post, $"api/v1/chat/keys/{deviceId:D}/prekeys");
		if (req is null) {
			throw new InvalidOperationException("No Passport session available — user must sign in before uploading prekeys.");
		}

		req.Content = JsonContent.Create(new UploadPrekeysRequest(ids, publics), options: JsonOptions);
		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) await ThrowFromResponseAsync(resp, $"UploadPrekeys({deviceId}, count={ids.Count})", ct);
	}

	/// <summary>
	/// GET /api/v1/chat/conversations/{id}/history — paginated history.
	/// <paramref name="before"/> unset gives the newest <paramref name="limit"/>;
	/// pass the oldest ServerTimestamp from the page you already have to walk
	/// further back.
	/// </summary>
	public async Task<IReadOnlyList<ChatMessageDto>> GetConversationHistoryAsync(Guid conversationId, DateTime? before = null, int? limit = null, CancellationToken ct = default) {
		EnsureConfigured();

		// There are at most two parameters. When neither is given, the path carries no '?' at all.
		var query = new List<string>(2);
		// Converting to UTC before formatting with "O" gives a round-trip timestamp ending in Z.
		// For example, 2024-05-01 12:00 local at UTC+2 becomes 2024-05-01T10:00:00.0000000Z.
		// Escaping is needed because the ':' and '+' characters in the timestamp must survive the
		// query string.
		if (before.HasValue) query.Add($"before={Uri.EscapeDataString(before.Value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture))}");
		// Formatting with the invariant culture keeps the digits ASCII whatever the thread's
		// culture is.
		if (limit.HasValue) query.Add($"limit={limit.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
		var path = $"api/v1/chat/conversations/{conversationId:D}/history"
		         + (query.Count > 0 ? "?" + string.Join('&', query) : string.Empty);

		using var req = await BuildRequestAsync(HttpMethod.Get, path);
		if (req is null) {
			throw new InvalidOperationException("No Passport session available — user must sign in before fetching history.");
		}

		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) await ThrowFromResponseAsync(resp, $"GetConversationHistory({conversationId})", ct);

		// A "null" JSON body becomes an empty list, so callers never receive null.
		return await resp.Content.ReadFromJsonAsync<List<ChatMessageDto>>(JsonOptions, ct) ?? new List<ChatMessageDto>();
	}

	public async Task<UserGroupDetailDto?> GetUserGroupAsync(Guid groupId, CancellationToken ct = default) {
		EnsureConfigured();

		using var req = await BuildRequestAsync(HttpMethod.Get, $"api/v1/user-groups/{groupId:D}");
		if (req is null) {
			throw new InvalidOperationException("No Passport session available — user must sign in before fetching groups.");
		}

		using var resp = await _http.SendAsync(req, ct);
		// A 404 returns null before the success check, so only other non-2xx statuses throw.
		if (resp.StatusCode == HttpStatusCode.NotFound) return null;
		if (!resp.IsSuccessStatusCode) await ThrowFromResponseAsync(resp, $"GetUserGroup({groupId})", ct);

		return await resp.Content.ReadFromJsonAsync<UserGroupDetailDto>(JsonOptions, ct);
	}

	/// <summary>
	/// POST /api/v1/chat/attachments — upload an opaque ciphertext blob
	/// (file bytes sealed together with the AEAD tag). Returns the SHA the
	/// caller embeds in the message body's envelope as the attachment reference.
	/// </summary>
	public async Task<AttachmentUploadResult> UploadAttachmentAsync(byte[] ciphertextWithTag, CancellationToken ct = default) {
		ArgumentNullException.ThrowIfNull(ciphertextWithTag);
		EnsureConfigured();

		using var req = await BuildRequestAsync(HttpMethod.Post, "api/v1/chat/attachments");
		if (req is null) {
			throw new InvalidOperationException("No Passport session available — user must sign in before uploading attachments.");
		}

		req.Content = new ByteArrayContent(ciphertextWithTag);
		req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) await ThrowFromResponseAsync(resp, $"UploadAttachment(bytes={ciphertextWithTag.Length})", ct);

		var body = await resp.Content.ReadFromJsonAsync<AttachmentUploadResponse>(JsonOptions, ct);
		// A 2xx response without a hash is treated as a failure, because the returned hash is the
		// only handle the caller can use to refer to the upload later.
		if (body is null || string.IsNullOrEmpty(body.Sha256)) {
			throw new HttpRequestException("UploadAttachment succeeded but the response had no sha256 — server bug.");
		}
		return new AttachmentUploadResult(body.Sha256, body.Bytes);
	}

	/// <summary>
	/// GET /api/v1/chat/attachments/{sha256} — fetch ciphertext-with-tag by
	/// hash. Returns null on 404 (attachment gone or hash unknown) so the UI
	/// can render "no longer available" without a try/catch on every render.
	/// </summary>
	public async Task<byte[]?> DownloadAttachmentAsync(string sha256, CancellationToken ct = default) {
		if (string.IsNullOrWhiteSpace(sha256)) {
			throw new ArgumentException("sha256 must be a non-empty hex string.", nameof(sha256));
		}
		EnsureConfigured();

		// The hash is inserted into the path without escaping. Only the whitespace check above
		// restricts it.
		using var req = await BuildRequestAsync(HttpMethod.Get, $"api/v1/chat/attachments/{sha256}");
		if (req is null) {
			throw new InvalidOperationException("No Passport session available — user must sign in before downloading attachments.");
		}

		using var resp = await _http.SendAsync(req, ct);
		if (resp.StatusCode == HttpStatusCode.NotFound) return null;
		if (!resp.IsSuccessStatusCode) await ThrowFromResponseAsync(resp, $"DownloadAttachment({sha256})", ct);

		return await resp.Content.ReadAsByteArrayAsync(ct);
	}

	/// <summary>
	/// POST /api/v1/chat/messages/{messageId}/read — read marker. Caller passes
	/// its own DeviceId. A non-2xx response surfaces as a thrown
	/// HttpRequestException with the body.
	/// </summary>
	public async Task MarkReadAsync(Guid messageId, Guid readerDeviceId, CancellationToken ct = default) {
		EnsureConfigured();

		using var req = await BuildRequestAsync(HttpMethod.Post, $"api/v1/chat/messages/{messageId:D}/read");
		if (req is null) {
			throw new InvalidOperationException("No Passport session available — user must sign in before marking messages read.");
		}

		req.Content = JsonContent.Create(new MarkReadRequest(readerDeviceId), options: JsonOptions);
		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) await ThrowFromResponseAsync(resp, $"MarkRead({messageId}, reader={readerDeviceId})", ct);
	}

	// ---- self-service profile, lookup, contacts ------

	/// <summary>
	/// GET /api/v1/users/me — caller's chat profile. Returns null if the
	/// user hasn't signed in or the call fails (UI surfaces as "no profile").
	/// Doesn't throw on non-2xx because callers want a soft fallback.
	/// </summary>
	public async Task<SelfChatProfileDto?> GetMyProfileAsync(CancellationToken ct = default) {
		EnsureConfigured();
		using var req = await BuildRequestAsync(HttpMethod.Get, "api/v1/users/me");
		// These profile, contact and invite methods return null, false or empty when there is no
		// token, but they still throw when chat is unconfigured, because EnsureConfigured runs
		// first.
		if (req is null) return null;
		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) return null;
		return await resp.Content.ReadFromJsonAsync<SelfChatProfileDto>(JsonOptions, ct);
	}

	/// <summary>PUT /api/v1/users/me — set display name and discoverability flag.</summary>
	public async Task<SelfChatProfileDto?> UpdateMyProfileAsync(string? displayName, bool isDiscoverable, CancellationToken ct = default) {
		EnsureConfigured();
		using var req = await BuildRequestAsync(HttpMethod.Put, "api/v1/users/me");
		// When signed out this returns null, but any non-2xx response throws. Null therefore means
		// "not signed in", not "the server refused".
		if (req is null) return null;
		req.Content = JsonContent.Create(new UpdateSelfChatProfileRequest(displayName, isDiscoverable), options: JsonOptions);
		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) await ThrowFromResponseAsync(resp, "UpdateMyProfile", ct);
		return await resp.Content.ReadFromJsonAsync<SelfChatProfileDto>(JsonOptions, ct);
	}

	/// <summary>GET /api/v1/users/lookup?username=… — discoverable users only.</summary>
	public async Task<UserLookupResultDto?> LookupUsernameAsync(string username, CancellationToken ct = default) {
		// A blank username returns null before the configuration check, so this never throws on
		// empty input.
		if (string.IsNullOrWhiteSpace(username)) return null;
		EnsureConfigured();
		var path = "api/v1/users/lookup?username=" + Uri.EscapeDataString(username);
		using var req = await BuildRequestAsync(HttpMethod.Get, path);
		if (req is null) return null;
		using var resp = await _http.SendAsync(req, ct);
		if (resp.StatusCode == HttpStatusCode.NotFound) return null;
		if (!resp.IsSuccessStatusCode) return null;
		return await resp.Content.ReadFromJsonAsync<UserLookupResultDto>(JsonOptions, ct);
	}

	/// <summary>GET /api/v1/contacts — list the caller's contacts with block flag.</summary>
	public async Task<IReadOnlyList<ContactDto>> ListContactsAsync(CancellationToken ct = default) {
		EnsureConfigured();
		using var req = await BuildRequestAsync(HttpMethod.Get, "api/v1/contacts");
		// Signed out and server failure both produce an empty list, so callers can't tell either
		// of them apart from having no contacts.
		if (req is null) return Array.Empty<ContactDto>();
		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) return Array.Empty<ContactDto>();
		return await resp.Content.ReadFromJsonAsync<List<ContactDto>>(JsonOptions, ct) ?? new List<ContactDto>();
	}

	/// <summary>POST /api/v1/contacts (idempotent on the unordered pair).</summary>
	public async Task<ContactDto?> AddContactAsync(Guid contactUserId, CancellationToken ct = default) {
		EnsureConfigured();
		using var req = await BuildRequestAsync(HttpMethod.Post, "api/v1/contacts");
		if (req is null) return null;
		req.Content = JsonContent.Create(new AddContactBody(contactUserId), options: JsonOptions);
		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) await ThrowFromResponseAsync(resp, $"AddContact({contactUserId})", ct);
		return await resp.Content.ReadFromJsonAsync<ContactDto>(JsonOptions, ct);
	}

	/// <summary>DELETE /api/v1/contacts/{id}.</summary>
	public async Task<bool> RemoveContactAsync(Guid contactId, CancellationToken ct = default) {
		EnsureConfigured();
		using var req = await BuildRequestAsync(HttpMethod.Delete, $"api/v1/contacts/{contactId:D}");
		if (req is null) return false;
		using var resp = await _http.SendAsync(req, ct);
		// Every non-2xx status, including 404, maps to false. Network errors still propagate as
		// exceptions.
		return resp.IsSuccessStatusCode;
	}

	/// <summary>POST /api/v1/contacts/{id}/block.</summary>
	public async Task<bool> BlockContactAsync(Guid contactId, CancellationToken ct = default) =>
		await PostNoContentAsync($"api/v1/contacts/{contactId:D}/block", ct);

	/// <summary>DELETE /api/v1/contacts/{id}/block.</summary>
	public async Task<bool> UnblockContactAsync(Guid contactId, CancellationToken ct = default) {
		EnsureConfigured();
		using var req = await BuildRequestAsync(HttpMethod.Delete, $"api/v1/contacts/{contactId:D}/block");
		if (req is null) return false;
		using var resp = await _http.SendAsync(req, ct);
		return resp.IsSuccessStatusCode;
	}

	// ---- invite links ---------------------------------

	/// <summary>POST /api/v1/contacts/invites — mint an invite link.</summary>
	public async Task<ContactInviteDto?> CreateInviteAsync(CancellationToken ct = default) {
		EnsureConfigured();
		using var req = await BuildRequestAsync(HttpMethod.Post, "api/v1/contacts/invites");
		if (req is null) return null;
		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) return null;
		return await resp.Content.ReadFromJsonAsync<ContactInviteDto>(JsonOptions, ct);
	}

	/// <summary>GET /api/v1/contacts/invites/{token} — anonymous inviter preview.</summary>
	public async Task<ContactInvitePreviewDto?> PreviewInviteAsync(string token, CancellationToken ct = default) {
		EnsureConfigured();
		// Escaping the token keeps '/', '?' and '#' characters in it from changing the path.
		var path = "api/v1/contacts/invites/" + Uri.EscapeDataString(token);
		// Preview is anonymous — try to send Authorization when we have it but
		// fall back to anon when Passport isn't ready.
		using var req = await BuildRequestAsync(HttpMethod.Get, path);
		if (req is null) {
			// The anonymous request goes to the same URL that BuildRequestAsync would build, only
			// without an Authorization header. It has its own copy of the join, so changes to URL
			// building must be made in both places.
			using var anon = new HttpRequestMessage(HttpMethod.Get, _options.ApiBaseUrl.TrimEnd('/') + "/" + path);
			using var anonResp = await _http.SendAsync(anon, ct);
			if (anonResp.StatusCode == HttpStatusCode.NotFound) return null;
			if (!anonResp.IsSuccessStatusCode) return null;
			return await anonResp.Content.ReadFromJsonAsync<ContactInvitePreviewDto>(JsonOptions, ct);
		}
		using var resp = await _http.SendAsync(req, ct);
		if (resp.StatusCode == HttpStatusCode.NotFound) return null;
		if (!resp.IsSuccessStatusCode) return null;
		return await resp.Content.ReadFromJsonAsync<ContactInvitePreviewDto>(JsonOptions, ct);
	}

	/// <summary>POST /api/v1/contacts/invites/{token}/accept — authed. Outcomes mirror server.</summary>
	public async Task<ContactInviteAcceptResult?> AcceptInviteAsync(string token, CancellationToken ct = default) {
		EnsureConfigured();
		using var req = await BuildRequestAsync(HttpMethod.Post, "api/v1/contacts/invites/" + Uri.EscapeDataString(token) + "/accept");
		if (req is null) return null;
		using var resp = await _http.SendAsync(req, ct);
		if (!resp.IsSuccessStatusCode) {
			// Server returns a structured body even on refusal — surface it as
			// a failure result rather than throwing so the UI can render the
			// reason inline.
			var body = await resp.Content.ReadAsStringAsync(ct);
			// If the refusal body is valid JSON, its parsed value is returned as-is. Any exception
			// from parsing, including an empty body, falls back to a synthetic failure result that
			// carries the status code.
			try {
				// Deserialize returns null for a literal "null" body, so this method can return
				// null on a non-2xx response as well as when the user isn't signed in.
				return JsonSerializer.Deserialize<ContactInviteAcceptResult>(body, JsonOptions);
			} catch {
				return new ContactInviteAcceptResult(false, null, null, $"HTTP {(int)resp.StatusCode}");
			}
		}
		return await resp.Content.ReadFromJsonAsync<ContactInviteAcceptResult>(JsonOptions, ct);
	}

	/// <summary>
	/// Shared by the POST actions that take no body and return a bool. It follows the same rules as
	/// RemoveContactAsync: false when signed out or on any non-2xx response, and a throw when
	/// unconfigured.
	/// </summary>
	private async Task<bool> PostNoContentAsync(string path, CancellationToken ct) {
		EnsureConfigured();
		using var req = await BuildRequestAsync(HttpMethod.Post, path);
		if (req is null) return false;
		using var resp = await _http.SendAsync(req, ct);
		return resp.IsSuccessStatusCode;
	}

	/// <summary>
	/// Throws InvalidOperationException when chat isn't wired so endpoint
	/// methods can rely on a single guard. The Ping path is deliberately exempt
	/// (it returns a sentinel value instead) so the UI can show a
	/// graceful "unconfigured" message.
	/// </summary>
	private void EnsureConfigured() {
		if (!IsConfigured) {
			throw new InvalidOperationException("Chat backend is not configured (Chat:ApiBaseUrl is empty or Chat:Enabled is false).");
		}
	}

	/// <summary>
	/// Logs the failure body, then throws HttpRequestException with operation
	/// context so callers log something actionable instead of a generic
	/// "Response status code does not indicate success".
	/// </summary>
	private async Task ThrowFromResponseAsync(HttpResponseMessage resp, string operation, CancellationToken ct) {
		// The body is read here, and the exception thrown below replaces the response. Any calling
		// method ends at this call when the status isn't 2xx.
		var body = await resp.Content.ReadAsStringAsync(ct);
		_logger.LogWarning("{Operation} failed: HTTP {Status}. Body: {Body}", operation, (int)resp.StatusCode, body);
		throw new HttpRequestException($"{operation} failed with HTTP {(int)resp.StatusCode}. Body: {body}");
	}

	/// <summary>
	/// Returns null when the token provider gives null or an empty token. Every caller treats null
	/// as "not signed in", so this is the only place that decides whether a request is
	/// authenticated. The caller owns the returned message and must dispose it.
	/// </summary>
	internal async Task<HttpRequestMessage?> BuildRequestAsync(HttpMethod method, string relativePath) {
		var token = await _passport.GetAccessTokenAsync();
		if (string.IsNullOrEmpty(token)) return null;

		var baseUrl = _options.ApiBaseUrl.TrimEnd('/');
		var relative = relativePath.TrimStart('/');
		return new HttpRequestMessage(method, baseUrl + "/" + relative) {
			Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
		};
	}

	/// <summary>
	/// Shared serialiser settings — JsonStringEnumConverter(CamelCase) so enums
	/// travel as camel-cased strings to match the server's wire format.
	/// </summary>
	internal JsonSerializerOptions Json => JsonOptions;

	/// <summary>
	/// A single static instance shared by every call. JsonSerializerOptions caches metadata on
	/// first use and becomes read-only after that, so it must not be mutated once any call has run.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() {
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
	};
}

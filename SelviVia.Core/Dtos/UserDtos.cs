/*
 * Plain records for the chat profile, user lookup, contact list and contact invites, with no logic
 * of their own.
 */
namespace SelviVia.Core.Dtos;

public sealed record SelfChatProfileDto(Guid UserId, string Username, string? DisplayName, bool IsDiscoverable);

public sealed record UpdateSelfChatProfileRequest(string? DisplayName, bool IsDiscoverable);

public sealed record UserLookupResultDto(Guid UserId, string Username, string? DisplayName)
{
    /// <summary>
    /// Not in the positional constructor, so it stays false unless set with an object initializer
    /// or a with expression.
    /// </summary>
    public bool IsContact { get; init; }
}

/// <summary>Id is the contact row's own id (remove/block act on it), not the contact's user id.</summary>
public sealed record ContactDto(
    Guid Id,
    Guid ContactUserId,
    string? DisplayName,
    DateTime AddedAt,
    bool IsBlocked,
    Guid? PrimaryDeviceId);

public sealed record ContactInviteDto(string Token, string DeepLink, DateTime ExpiresAt);

public sealed record ContactInvitePreviewDto(
    string? IssuerDisplayName,
    string? IssuerEmail,
    bool AlreadyContact,
    DateTime ExpiresAt);

public sealed record ContactInviteAcceptResult(bool Success, Guid? ContactId, Guid? ContactUserId, string? Error);

// Replacement for GallaTor (not served by any registry): GallaTor.Domain.Authorization.StrongIds.UserId.
namespace GallaTor.Domain.Authorization.StrongIds;

/// <summary>The id of a user (auth.USERS.Id).</summary>
public readonly record struct UserId(int Value);

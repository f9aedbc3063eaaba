using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// One row of a user search.
/// </summary>
public record ListedUser(string Username, string OriginalUsername, ServerUser User);

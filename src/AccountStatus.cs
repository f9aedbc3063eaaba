/// <summary>
/// AccountSettings sets this from the licence details.
/// </summary>
internal record AccountStatus(bool IsExpired);

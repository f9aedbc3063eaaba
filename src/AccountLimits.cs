/// <summary>
/// The seat count from the licence details. It is null when the details give none, as for the free
/// licence.
/// </summary>
internal record AccountLimits(int? MaxUsersCount);

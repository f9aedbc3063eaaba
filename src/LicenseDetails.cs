/*
 * Holds looked-up license facts; expiration date and seat count may be absent.
 */
using System;

internal record LicenseDetails(bool IsActive, DateOnly? ExpirationDate, int? Seats, string Description);

namespace Oblatix.ManicTime.Shared.Intervals;

/// <summary>
/// A time zone by its id; Unspecified (null id) when none is set.
/// </summary>
public class DateTimeZone
{
    public static DateTimeZone Unspecified { get; } = new(null);

    public DateTimeZone(string id)
    {
        Id = id;
    }

    public string Id { get; }
}

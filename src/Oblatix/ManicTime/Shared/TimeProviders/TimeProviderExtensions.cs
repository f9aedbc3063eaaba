namespace Oblatix.ManicTime.Shared.TimeProviders;

public static class TimeProviderExtensions
{
    public static DateTime GetUtcDateTimeNow(this TimeProvider timeProvider)
    {
        return timeProvider.GetUtcNow().UtcDateTime;
    }
}

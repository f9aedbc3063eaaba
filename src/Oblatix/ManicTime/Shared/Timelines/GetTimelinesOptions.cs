namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// Only the all-users query is asked for, so the options hold nothing else.
/// </summary>
public class GetTimelinesOptions
{
    private GetTimelinesOptions()
    {
    }

    public static GetTimelinesOptions AskForAllUsers()
    {
        return new GetTimelinesOptions();
    }
}

namespace Shared.Client.App;

/// <summary>
/// Where the last profile switch stands and when it got there.
/// </summary>
public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; init; }
    public DateTimeOffset Timestamp { get; init; }
}

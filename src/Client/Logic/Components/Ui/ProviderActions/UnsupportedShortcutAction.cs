namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Tells the user that an app shortcut could not be launched.
/// </summary>
public class UnsupportedShortcutAction : UserAction
{
    public UnsupportedShortcutAction(string source) : base(Guid.NewGuid().ToString(), null, null, null, false)
    {
        Source = source;
    }

    public string Source { get; }

    public override string Type => "unsupportedShortcut";
}

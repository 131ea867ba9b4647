namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A web page to open for the user.
/// </summary>
public delegate void WeblinkActivatedDelegate(string url);

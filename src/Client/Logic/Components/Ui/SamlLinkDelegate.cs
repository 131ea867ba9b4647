namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A sign-in page to open; instance names the UI that asked, or null for any.
/// </summary>
public delegate void SamlLinkDelegate(string url, Guid? instance);

/*
 * Declares a parameterless callback type that returns a bool.
 */
namespace Shared.Client.Logic.Components;

public delegate bool RefreshSelectedProfileDelegate();

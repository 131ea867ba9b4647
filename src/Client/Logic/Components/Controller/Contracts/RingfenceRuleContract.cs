namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A ringfence rule; the client only counts them, so no field is read.
/// </summary>
public class RingfenceRuleContract
{
}

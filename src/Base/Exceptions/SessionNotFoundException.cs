namespace Shared.Base.Exceptions;

/// <summary>
/// The gateway no longer knows the session.
/// </summary>
public class SessionNotFoundException : Exception
{
}

namespace Shared.Communication;

/// <summary>
/// The outcome of a request that completed in the background: its result, or the exception it failed with.
/// </summary>
public class AsyncRequestResult<T>
{
    public AsyncRequestResult(T result, Exception? exception)
    {
        Result = result;
        Exception = exception;
    }

    public T Result { get; }
    public Exception? Exception { get; }
}

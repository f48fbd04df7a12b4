/*
 * Holds either a payload or a refusal, with a status code that starts at 200. Invalidate clears
 * Data, records the refusal and status, and returns the same instance for chaining.
 */
namespace BeltaVik.Shared;

public class WebResult<T>
    where T : class
{
    public T? Data { get; set; }

    public ViewRefusal? Refusal { get; private set; }

    public bool IsInvalid => Refusal is not null;

    public bool IsValid => Refusal is null;

    public int StatusCode { get; private set; } = 200;

    public WebResult<T> Invalidate(string reason, int statusCode = 400, int retryAfterSeconds = 0) => Invalidate(new ViewRefusal { Reason = reason, RetryAfterSeconds = retryAfterSeconds }, statusCode);

    public WebResult<T> Invalidate(ViewRefusal refusal, int statusCode = 400)
    {
        Data = null;
        Refusal = refusal;
        StatusCode = statusCode;
        return this;
    }
}

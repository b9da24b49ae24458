/*
 * Declares the transport a system uses to send a request to a resource URI and get back the raw
 * status, content and success flag. StopwatchUtility times an awaited call for the Elapsed value.
 */
using System.Diagnostics;

namespace Telbeto.PaymentSystem.Sdk;

public interface ISystemClient<TRequest>
{
    Task<ExecuteResponse> ExecuteAsync(string resourceUri, TRequest req);

    Task<ExecuteResponse> ExecuteAsync(string resourceUri, TRequest req, Dictionary<string, string>? additionalHeaders);
}

public class ExecuteResponse
{
    public int StatusCode { get; set; }

    public string ResponseContent { get; set; } = string.Empty;

    public bool IsSuccessStatusCode { get; set; }

    public TimeSpan Elapsed { get; set; }
}

public static class StopwatchUtility
{
    public static async Task<(TimeSpan elapsed, T result)> ElapsedAsync<T>(Func<Task<T>> action)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = await action();
        return (stopwatch.Elapsed, result);
    }
}

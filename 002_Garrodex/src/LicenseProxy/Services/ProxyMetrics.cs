namespace Garrodex.LicenseProxy.Services;

/// <summary>
/// Counts forwarded license requests; every request is recorded once, as a success or a failure.
/// </summary>
public class ProxyMetrics
{
    private long _totalRequests;
    private long _successfulRequests;
    private long _failedRequests;

    public long TotalRequests => Interlocked.Read(ref _totalRequests);
    public long SuccessfulRequests => Interlocked.Read(ref _successfulRequests);
    public long FailedRequests => Interlocked.Read(ref _failedRequests);

    public void RecordSuccess()
    {
        Interlocked.Increment(ref _totalRequests);
        Interlocked.Increment(ref _successfulRequests);
    }

    public void RecordFailure()
    {
        Interlocked.Increment(ref _totalRequests);
        Interlocked.Increment(ref _failedRequests);
    }
}

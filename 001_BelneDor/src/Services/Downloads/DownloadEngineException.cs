namespace BelneDor.Services.Downloads;

public sealed class DownloadEngineException : Exception
{
    /// <summary>
    /// The code doubles as the exception message. Retryable defaults to false.
    /// </summary>
    public DownloadEngineException(string code, bool retryable = false, Exception? innerException = null)
        : base(code, innerException)
    {
        Code = code;
        Retryable = retryable;
    }

    public string Code { get; }
    public bool Retryable { get; }
}

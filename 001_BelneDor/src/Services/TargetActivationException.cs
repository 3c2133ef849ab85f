/*
 * Exception whose Code doubles as its message, optionally wrapping an inner exception.
 */
namespace BelneDor.Services;

public sealed class TargetActivationException : Exception
{
	public TargetActivationException(string code) : base(code) => Code = code;
	public TargetActivationException(string code, Exception innerException) : base(code, innerException) => Code = code;
	public string Code { get; }
}

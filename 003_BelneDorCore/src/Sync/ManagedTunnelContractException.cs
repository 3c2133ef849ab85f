/*
 * Exception for rejected managed tunnel payloads; Code carries a short machine-readable reason
 * beside the message.
 */
namespace BelneDor.Core.Sync;

public sealed class ManagedTunnelContractException : Exception
{
    public ManagedTunnelContractException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}

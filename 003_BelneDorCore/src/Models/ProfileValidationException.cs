/*
 * Pairs a machine-readable Code with the user-facing message for failed profile validation.
 */
namespace BelneDor.Core.Models;

public sealed class ProfileValidationException : Exception
{
  public ProfileValidationException(string code, string message) : base(message) => Code = code;
  public string Code { get; }
}

/*
 * Immutable value record holding a payload byte array, its hash string and two counts.
 */
namespace BelneDor.Core.Security;

public sealed record UnsignedGuardPolicyDraft(
    byte[] Payload,
    string PayloadSha256,
    int FileCount,
    int ModuleRuleCount);

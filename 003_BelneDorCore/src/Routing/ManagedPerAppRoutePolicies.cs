/*
 * Turns a verified per-app route policy into a plan of route leases, one per assignment. Each
 * assignment is bound to a freshly selected route and to an observed running executable. Compile
 * checks the policy's service instance, time window and replay fence, then pairs inputs by
 * destination id and target id. It passes each executable observation to ValidateExecutable, which
 * checks the process, file identity, trust and path. Any failed check throws a policy exception
 * carrying a short code, so no partial plan is ever returned.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneDor.Core.Routing;

public sealed record ManagedPerAppRouteEnforcementCapabilities(bool PrivilegedBroker,bool ProcessIdentityBinding,bool PerProcessDns,bool AtomicKillSwitch,bool ManagedRouteLease);
/// <summary>
/// CanActivate compares State ordinally with "ready", so any other spelling or casing, including
/// "Ready", counts as not activatable.
/// </summary>
public sealed record ManagedPerAppRouteAvailability(string State,string? Reason){public bool CanActivate=>State=="ready";}
/// <summary>
/// One lease ties a single target's route and rules to one process instance, named by id and start
/// time, and to one file, named by volume id and file id.
/// </summary>
public sealed record CompiledManagedAppRouteLease(string TargetId,Guid DestinationId,Guid RouteId,int ProcessId,DateTimeOffset ProcessStartedAt,string VolumeId,string FileId,IReadOnlyList<ManagedRouteDestinationRule> Rules,bool RouteOnlyDns,bool KillSwitch);
/// <summary>
/// The constructor is internal, so code outside this assembly cannot build a plan directly. Compile
/// builds ReplayFence from the policy's id and revision. ToString prints only the id, revision and
/// lease count, keeping destinations, processes and paths out of logs.
/// </summary>
public sealed class CompiledManagedPerAppRoutingPlan{internal CompiledManagedPerAppRoutingPlan(Guid policyId,int revision,DateTimeOffset expiresAt,IReadOnlyList<CompiledManagedAppRouteLease> leases,ManagedPerAppPolicyReplayFence replayFence){PolicyId=policyId;Revision=revision;ExpiresAt=expiresAt;Leases=leases;ReplayFence=replayFence;}public Guid PolicyId{get;}public int Revision{get;}public DateTimeOffset ExpiresAt{get;}public IReadOnlyList<CompiledManagedAppRouteLease> Leases{get;}public ManagedPerAppPolicyReplayFence ReplayFence{get;}public override string ToString()=>$"Compiled per-app route plan {PolicyId:D} r{Revision} ({Leases.Count} isolated leases; topology redacted)";}
public sealed class ManagedPerAppRoutePolicyCompiler{
 /// <summary>
 /// The clock is normalized to UTC and allows one minute of skew: a policy issued at 12:00:30 still
 /// compiles at 12:00:00, but not at 11:59:00. Duplicate keys make ToDictionary throw, and this is
 /// reported as a binding conflict. Each assignment removes its route and executable from the
 /// dictionaries, so when two assignments name the same destination, the second one fails. A
 /// process is keyed by id plus start ticks because ids are reused, and a file by volume and file
 /// id compared case-insensitively; a repeat of either is a conflict. Every lease forces route-only
 /// DNS and the kill switch.
 /// </summary>
 public CompiledManagedPerAppRoutingPlan Compile(VerifiedManagedPerAppRoutePolicy policy,Guid expectedServiceInstanceId,IReadOnlyCollection<ManagedSelectedRouteBinding> selectedRoutes,IReadOnlyCollection<ManagedExecutableObservation> observations,ManagedPerAppPolicyReplayFence? replayFence=null,DateTimeOffset? currentTime=null){ArgumentNullException.ThrowIfNull(policy);ArgumentNullException.ThrowIfNull(selectedRoutes);ArgumentNullException.ThrowIfNull(observations);DateTimeOffset now=(currentTime??DateTimeOffset.UtcNow).ToUniversalTime();if(expectedServiceInstanceId==Guid.Empty||policy.ServiceInstanceId!=expectedServiceInstanceId)throw Error("per_app_policy_service_mismatch");if(policy.ExpiresAt<=now||policy.IssuedAt>now.AddMinutes(1))throw Error("per_app_policy_expired");if(replayFence is not null&&replayFence.PolicyId==policy.Id&&policy.Revision<=replayFence.HighestConsumedRevision)throw Error("per_app_policy_replay");if(selectedRoutes.Count!=policy.Assignments.Count||observations.Count!=policy.Assignments.Count)throw Error("per_app_policy_binding_incomplete");Dictionary<Guid,ManagedSelectedRouteBinding> routes;Dictionary<string,ManagedExecutableObservation> executables;try{routes=selectedRoutes.ToDictionary(binding=>binding.DestinationId);executables=observations.ToDictionary(observation=>observation.TargetId,StringComparer.Ordinal);}catch(ArgumentException){throw Error("per_app_policy_binding_conflict");}if(routes.Count!=selectedRoutes.Count||executables.Count!=observations.Count)throw Error("per_app_policy_binding_conflict");var leases=new List<CompiledManagedAppRouteLease>(policy.Assignments.Count);var processIdentities=new HashSet<string>(StringComparer.Ordinal);var volumeFileIdentities=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var assignment in policy.Assignments){if(!routes.Remove(assignment.DestinationId,out var selectedRoute)||selectedRoute.RouteId!=assignment.RouteId||selectedRoute.GeneratedAt>now.AddMinutes(1)||selectedRoute.FreshUntil<=now||selectedRoute.FreshUntil<=selectedRoute.GeneratedAt)throw Error("per_app_selected_route_mismatch");if(!executables.Remove(assignment.TargetId,out var observation))throw Error("per_app_executable_binding_missing");ValidateExecutable(assignment,observation,now);var processIdentity=observation.ProcessId.ToString(CultureInfo.InvariantCulture)+":"+observation.ProcessStartedAt.UtcTicks.ToString(CultureInfo.InvariantCulture);string fileIdentity=observation.VolumeId+":"+observation.FileId;if(!processIdentities.Add(processIdentity)||!volumeFileIdentities.Add(fileIdentity))throw Error("per_app_process_identity_conflict");leases.Add(new(assignment.TargetId,assignment.DestinationId,assignment.RouteId,observation.ProcessId,observation.ProcessStartedAt,observation.VolumeId,observation.FileId,assignment.Rules,RouteOnlyDns:true,KillSwitch:true));}if(routes.Count!=0||executables.Count!=0)throw Error("per_app_policy_binding_incomplete");return new(policy.Id,policy.Revision,policy.ExpiresAt,leases.AsReadOnly(),new(policy.Id,policy.Revision));}
 /// <summary>
 /// The observation must match the assignment and have a positive process id, a start time at most
 /// a minute ahead, no reparse points and well-formed ids. Its identity cache must describe the
 /// same file and process start. Publisher trust needs a valid signature matching the pinned
 /// certificate hash and no receipt. Any other trust mode needs a receipt hash equal to the file
 /// hash and no signature. Paths must already be in full form. The root prefix gets a separator so
 /// C:\App cannot admit C:\Apple\x.exe, and a colon after the volume root, as in x.exe:s, is
 /// rejected.
 /// </summary>
 private static void ValidateExecutable(ManagedPerAppRouteAssignment assignment,ManagedExecutableObservation observation,DateTimeOffset now){var executable=assignment.Executable;if(!string.Equals(observation.TargetId,assignment.TargetId,StringComparison.Ordinal)||!string.Equals(observation.InstallRootId,executable.InstallRootId,StringComparison.Ordinal)||observation.ProcessId<=0||observation.ProcessStartedAt==default||observation.ProcessStartedAt>now.AddMinutes(1)||!observation.ReparseFree||!IsIdentityToken(observation.VolumeId)||!IsIdentityToken(observation.FileId))throw Error("per_app_executable_identity_mismatch");var cache=observation.IdentityCache??throw Error("per_app_identity_cache_missing");if(!string.Equals(cache.VolumeId,observation.VolumeId,StringComparison.OrdinalIgnoreCase)||!string.Equals(cache.FileId,observation.FileId,StringComparison.OrdinalIgnoreCase)||cache.ProcessStartedAt!=observation.ProcessStartedAt||!IsLowerSha256(cache.Sha256))throw Error("per_app_identity_cache_stale");if(executable.TrustMode=="authenticode_publisher"){if(!observation.PublisherSignatureValid||cache.TrustedInstallReceiptSha256 is not null||executable.PublisherCertificateSha256 is null||!FixedHexEquals(observation.PublisherCertificateSha256,executable.PublisherCertificateSha256))throw Error("per_app_publisher_identity_mismatch");}else if(!cache.TrustedInstallReceipt||cache.TrustedInstallReceiptSha256 is null||!FixedHexEquals(cache.Sha256,cache.TrustedInstallReceiptSha256)||observation.PublisherSignatureValid||observation.PublisherCertificateSha256 is not null){throw Error("per_app_install_receipt_mismatch");}string fullPath;string fullRoot;try{if(string.IsNullOrWhiteSpace(observation.CanonicalInstallRootPath)||!Path.IsPathFullyQualified(observation.CanonicalInstallRootPath)||string.IsNullOrWhiteSpace(observation.CanonicalPath)||!Path.IsPathFullyQualified(observation.CanonicalPath)||observation.CanonicalPath.Contains('"')||observation.CanonicalPath.Any(char.IsControl))throw Error("per_app_executable_path_invalid");fullRoot=Path.GetFullPath(observation.CanonicalInstallRootPath).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);fullPath=Path.GetFullPath(observation.CanonicalPath);}catch(ManagedPerAppRoutePolicyException){throw;}catch{throw Error("per_app_executable_path_invalid");}var volumeRoot=Path.GetPathRoot(fullPath)??string.Empty;if(!string.Equals(fullPath,observation.CanonicalPath,StringComparison.OrdinalIgnoreCase)||!string.Equals(fullRoot,observation.CanonicalInstallRootPath.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)||!fullPath.StartsWith(fullRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||fullPath[volumeRoot.Length..].Contains(':')||!string.Equals(Path.GetFileName(fullPath),executable.FileName,StringComparison.OrdinalIgnoreCase))throw Error("per_app_executable_path_invalid");}
 /// <summary>
 /// Returns false unless both strings have 64 characters and left is lowercase hex. The 32 decoded
 /// bytes are compared in constant time, and both buffers are wiped afterwards even if the
 /// comparison throws.
 /// </summary>
 private static bool FixedHexEquals(string left,string right){if(left is null||left.Length!=64||right.Length!=64||left.Any(character=>!(character is >= '0' and <= '9' or >= 'a' and <= 'f')))return false;byte[] leftBytes=Convert.FromHexString(left),rightBytes=Convert.FromHexString(right);try{return CryptographicOperations.FixedTimeEquals(leftBytes,rightBytes);}finally{CryptographicOperations.ZeroMemory(leftBytes);CryptographicOperations.ZeroMemory(rightBytes);}}
 /// <summary>
 /// Accepts 8 to 128 ASCII letters, digits, hyphens or underscores; "vol-0001" passes, while a
 /// 7-character value or one containing a colon fails.
 /// </summary>
 private static bool IsIdentityToken(string value)=>value.Length is >= 8 and <= 128&&value.All(character=>char.IsAsciiLetterOrDigit(character)||character=='-'||character=='_');
 /// <summary>
 /// True only for exactly 64 lowercase hex digits, so a cached SHA-256 hash in uppercase is treated
 /// as stale.
 /// </summary>
 private static bool IsLowerSha256(string value)=>value.Length==64&&value.All(character=>character is >= '0' and <= '9' or >= 'a' and <= 'f');
 /// <summary>
 /// Every failure is created here with only a code and no inner exception, so details of an
 /// underlying exception, such as a path error, are not carried along.
 /// </summary>
 private static ManagedPerAppRoutePolicyException Error(string code)=>new(code,null);
}

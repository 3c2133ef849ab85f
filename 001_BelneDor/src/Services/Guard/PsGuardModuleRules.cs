/*
 * Judges module snapshots against per-file rules and returns an error code only when a problem
 * persists. The constructor turns each rule's relative path into an expected full path under the
 * install root, and keeps its file name and whether it is required. One instance must serve
 * repeated Check calls, because counters carry over between calls. ProcessChanged fails at once,
 * three unusable snapshots in a row fail, and the same mismatch twice in a row fails. A null
 * return means there is nothing to report.
 */
using BelneDor.Core.Security;

namespace BelneDor.Services.Guard;

public sealed class PsGuardModuleRules
{
    public static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(30);
    private readonly (string Expected, string Name, bool Required)[] _rules;
    private string? _lastMismatch;
    private int _consecutiveMismatch;
    private int _unavailable;

    public PsGuardModuleRules(string installRoot, IReadOnlyList<GuardRuntimeModuleRule> rules)
    {
        // Forward slashes in a rule path become the platform separator before the path is combined
        // with the root.
        _rules = rules.Select(rule => (
            Path.GetFullPath(Path.Combine(installRoot, rule.Path.Replace('/', Path.DirectorySeparatorChar))),
            Path.GetFileName(rule.Path),
            rule.RequiredAfterStart)).ToArray();
    }

    public string? Check(GuardModuleSnapshot snapshot, TimeSpan elapsed)
    {
        if (snapshot.State == GuardModuleSnapshotState.ProcessChanged)
            return "psguard_launch_binding_invalid";
        // A snapshot with no paths or more than 512 paths is unusable and clears any mismatch
        // streak.
        if (snapshot.State != GuardModuleSnapshotState.Available ||
            snapshot.Paths.Count is < 1 or > 512)
        {
            _lastMismatch = null;
            _consecutiveMismatch = 0;
            // Three unusable snapshots give null, null, then the code. A usable snapshot resets
            // this count.
            return ++_unavailable >= 3 ? "psguard_module_check_unavailable" : null;
        }
        _unavailable = 0;
        string? mismatch = null;
        foreach (var rule in _rules)
        {
            bool exactSeen = false;
            foreach (var path in snapshot.Paths)
            {
                // A module with the rule's name loaded from any other path is a mismatch.
                if (!string.Equals(Path.GetFileName(path), rule.Name, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The break leaves only the inner loop, and the check that follows stops the outer
                // loop as well.
                if (!string.Equals(path, rule.Expected, StringComparison.OrdinalIgnoreCase))
                { mismatch = "path:" + rule.Name; break; }
                exactSeen = true;
            }
            if (mismatch is not null) break;
            // A required module that is absent is tolerated while elapsed is under 30 seconds.
            if (!exactSeen && rule.Required && elapsed >= StartupGrace)
            { mismatch = "missing:" + rule.Name; break; }
        }
        if (mismatch is null)
        {
            _lastMismatch = null;
            _consecutiveMismatch = 0;
            return null;
        }
        // Two calls with "path:a.dll" count 1 and then 2, and the second returns the code.
        // "path:a.dll" followed by "missing:b.dll" restarts the count at 1.
        _consecutiveMismatch = mismatch == _lastMismatch ? _consecutiveMismatch + 1 : 1;
        _lastMismatch = mismatch;
        return _consecutiveMismatch >= 2 ? "psguard_module_policy_mismatch" : null;
    }
}

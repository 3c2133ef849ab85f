using System.Runtime.Versioning;

#pragma warning disable CA1416

namespace BelneDor.Services;

/// <summary>Runs one batch of DNS mutations.</summary>
public interface IWindowsDnsCommandRunner {
    /// <summary>
    /// CA1416 platform warnings are disabled for this whole file.
    /// </summary>
    Task RunAsync(
        DnsMutationBatch batch,
        CancellationToken cancellationToken);
}

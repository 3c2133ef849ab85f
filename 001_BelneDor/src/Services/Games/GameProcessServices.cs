/*
 * Starts a game process from a caller-built ProcessStartInfo and returns its id, its start time in
 * UTC and a GameProcessLaunchWitness that holds the live Process object. Start infos that request
 * shell execution or another user account are refused before anything is started.
 */
using System.Text.Json.Serialization;
using BelneDor.Core.Security;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

public sealed record StartedGameProcess(
    int ProcessId,
    DateTimeOffset StartedAtUtc,
    [property: JsonIgnore] GameProcessLaunchWitness? Witness = null);

public sealed class GameProcessStarter : IGameProcessStarter
{
    public StartedGameProcess Start(System.Diagnostics.ProcessStartInfo startInfo)
    {
        if (startInfo.UseShellExecute || !string.IsNullOrEmpty(startInfo.UserName))
        {
            throw new GameLaunchExecutionException("unsafe_process_start_identity");
        }

        var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new GameLaunchExecutionException("process_start_failed");
        // If reading StartTime or building the witness throws, no witness owns the Process yet, so
        // it is disposed here and the same exception is rethrown.
        try
        {
            // StartTime is local time; converting it to UTC first gives a DateTimeOffset with a
            // zero offset.
            var startedAtUtc = new DateTimeOffset(process.StartTime.ToUniversalTime());
            var witness = new GameProcessLaunchWitness(process, startInfo.FileName, startedAtUtc);
            return new StartedGameProcess(process.Id, startedAtUtc, witness);
        }
        catch
        {
            process.Dispose();
            throw;
        }
    }
}

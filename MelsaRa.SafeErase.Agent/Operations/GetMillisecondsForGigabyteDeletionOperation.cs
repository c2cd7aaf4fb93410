using Microsoft.Extensions.Logging;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Agent.Operations;

/// <summary>
/// This message triggers a method that returns a value in milliseconds indicating the time to delete one gigabyte.
/// It runs on the agent so the measurement reflects the background-service hardware, not the desktop UI.
/// The measurement is a timed file wipe through SafeEraseCore; the benchmark file is created in the
/// temp directory and extrapolated to one gigabyte.
/// </summary>
public class GetMillisecondsForGigabyteDeletionOperation : BaseAgentOperation
{
    private const int BenchmarkFileSize = 16 * 1024 * 1024;

    public GetMillisecondsForGigabyteDeletionOperation(string requestId) : base(requestId, "GetMillisecondsForGigabyteDeletion")
    {
    }

    public override bool Validate(out string? errorMessage)
    {
        // No parameters needed for this operation
        errorMessage = null;
        return true;
    }

    public override Task<OperationResult> ExecuteAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            string tempFile = Path.Combine(Path.GetTempPath(), $"oose_benchmark_{Guid.NewGuid():N}.tmp");

            try
            {
                Logger?.LogDebug("Benchmarking deletion performance with temp file: {TempFile}", tempFile);

                // Create benchmark file with actual content
                using (var fs = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    fs.Write(new byte[BenchmarkFileSize]);
                }

                // Measure deletion time using SafeEraseCore with Fastest method
                var startTime = DateTime.Now;
                SafeEraseCore.WipeFile(tempFile, EraseMethod.Zeros, null);
                var elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;

                // Extrapolate to 1GB
                long millisecondsPerGB = (long)((elapsedMs / BenchmarkFileSize) * 1024.0 * 1024.0 * 1024.0);

                Logger?.LogDebug("Benchmark complete: {FileSize} bytes took {Elapsed}ms, extrapolated to {MsPerGB}ms/GB",
                    BenchmarkFileSize, elapsedMs, millisecondsPerGB);

                return OperationResult.Successful(AgentProtocol.CreateMillisecondsPerGigabytePayload(
                    millisecondsPerGB, BenchmarkFileSize, elapsedMs));
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Failed to benchmark deletion performance");
                return OperationResult.Failed("Failed to benchmark deletion: " + ex.Message);
            }
            finally
            {
                // Clean up temp file
                try
                {
                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                }
                catch { }
            }
        }, cancellationToken);
    }
}

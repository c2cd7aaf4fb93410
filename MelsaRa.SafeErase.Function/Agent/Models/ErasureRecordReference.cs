/*
 * A positional record pairing a record Guid with a task string, compared by value.
 */
namespace MelsaRa.SafeErase.Function.Agent.Models;

public record ErasureRecordReference(Guid RecordId, string Task);

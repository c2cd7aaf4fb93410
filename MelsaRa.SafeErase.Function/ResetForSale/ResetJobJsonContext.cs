using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// The serializer of the staged job (reset-job.json).
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(ResetJob))]
internal sealed partial class ResetJobJsonContext : JsonSerializerContext
{
}

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{
    // JSON source generation context for AOT/trimmed compatibility
    [JsonSerializable(typeof(ErasureRecord))]
    [JsonSerializable(typeof(ErasureRecordDeletionNote))]
    [JsonSerializable(typeof(List<RecordItem>))]
    internal sealed partial class ErasureRecordJsonContext : JsonSerializerContext
    {
    }
}

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Records
{


    [JsonSerializable(typeof(List<RecordItem>))]
    [JsonSerializable(typeof(ErasureRecord))]
    [JsonSerializable(typeof(ErasureRecordDeletionNote))]
    internal sealed partial class ErasureRecordJsonContext : JsonSerializerContext
    {

    }
}

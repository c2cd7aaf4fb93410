/*
 * Turns an AgentRequest into an IAgentOperation by matching MessageType against a fixed set of
 * strings and handing the request to one builder per type. Every builder except the
 * GetMillisecondsForGigabyteDeletion one throws ArgumentException when Payload is null or a
 * required key is absent or null. Values are read through the GetXFromPayload helpers, which
 * accept either a Newtonsoft JToken or a plain CLR value. Optional flags default to false, and the
 * erase method defaults to EraseMethodInfo.Default. The record session and record task pass
 * straight through to the operations that take them, and the logger is attached after
 * construction.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using MelsaRa.SafeErase.Agent.Operations;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Agent;

/// <summary>
/// Factory class for creating agent operation instances from request messages.
/// </summary>
public static class OperationFactory
{
    // The method travels as its stable numeric value; anything that is not a valid EraseMethod
    // value is rejected rather than reinterpreted.
    private static int GetInt32FromPayload(object value)
    {
        // A JToken is converted by Value<int>; any other value goes through Convert.ToInt32, so a
        // boxed long 3 or the string "3" both give 3, while "abc" throws FormatException and a
        // value beyond int range throws OverflowException.
        if (value is JToken token)
            return token.Value<int>();
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Casting an int to an enum never fails in C#, so 99 would otherwise become an unnamed
    /// EraseMethod; the IsDefined check turns such a value into an ArgumentException instead.
    /// </summary>
    internal static EraseMethod ToEraseMethod(int value)
    {
        if (!EraseMethodInfo.IsDefined((EraseMethod)value))
        {
            throw new ArgumentException($"Unknown erase method: {value}.");
        }

        return (EraseMethod)value;
    }

    /// <summary>
    /// Maps a client-supplied method text to an erase method; a
    /// missing value keeps the one-pass default, an unknown one is rejected.
    /// </summary>
    internal static EraseMethod ParseEraseMethod(string? text)
    {
        // Null, empty and whitespace-only text, such as "  ", all fall back to the default.
        if (string.IsNullOrWhiteSpace(text))
        {
            return EraseMethodInfo.Default;
        }

        // Text that TryParse rejects is reported with the original text in the message.
        if (!EraseMethodInfo.TryParse(text, out EraseMethod method))
        {
            throw new ArgumentException($"Unknown erase method: {text}.");
        }

        return method;
    }

    /// <summary>
    /// Drive and region numbers are read as unsigned, so a plain negative value such as -1 makes
    /// Convert.ToUInt32 throw OverflowException instead of wrapping.
    /// </summary>
    private static uint GetUInt32FromPayload(object value)
    {
        if (value is JToken token)
            return token.Value<uint>();
        return Convert.ToUInt32(value);
    }

    /// <summary>
    /// Convert.ToBoolean accepts "true"/"false" strings and numbers (non-zero is true); other text
    /// such as "yes" throws FormatException.
    /// </summary>
    private static bool GetBooleanFromPayload(object value)
    {
        if (value is JToken token)
            return token.Value<bool>();
        return Convert.ToBoolean(value);
    }

    /// <summary>
    /// A null argument returns null. A JToken goes through Value&lt;string&gt;, and any other
    /// object goes through its ToString, so a boxed 5 becomes "5".
    /// </summary>
    private static string? GetStringFromPayload(object? value)
    {
        if (value == null)
            return null;
        if (value is JToken token)
            return token.Value<string>();
        return value.ToString();
    }

    /// <summary>
    /// Creates an operation instance based on the request message type.
    /// </summary>
    /// <param name="request">The request containing the message type and parameters</param>
    /// <param name="engine">SafeEraseEngine instance for operations</param>
    /// <param name="logger">Logger for operation logging</param>
    /// <param name="record">The erasure record passed to the operations, or null.</param>
    /// <param name="recordTask">The record task identity passed to the operations.</param>
    /// <param name="clientSid">The SID of the requesting client.</param>
    /// <returns>An operation instance; an ArgumentException is thrown if the message type is not recognized</returns>
    public static IAgentOperation CreateOperation(AgentRequest request, SafeEraseEngine engine, ILogger? logger = null,
        ErasureRecordSession? record = null, string? recordTask = null, string? clientSid = null)
    {
        // The engine is required for every message type, even though only the EraseRegion builder
        // takes it as a parameter.
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        ArgumentNullException.ThrowIfNull(engine, nameof(engine));

        logger?.LogDebug("Creating operation for request type: {MessageType}", request.MessageType);

        // Matching is exact and case-sensitive; "EraseFreespace" with a lower-case s is the key
        // for the free-space builder. Any other string, including a null MessageType, reaches the
        // default arm and throws.
        IAgentOperation operation = request.MessageType switch
        {
            "EraseFreespace" => CreateEraseFreeSpaceAdvancedOperation(request, logger, record),
            "ProcessTrash" => CreateProcessTrashOperation(request, record, recordTask, clientSid),
            "RunList" => CreateRunListOperation(request, record, recordTask),
            "MoveFiles" => CreateMoveFilesOperation(request, record, recordTask),
            "EraseRegion" => CreateEraseRegionOperation(request, engine, record),
            "EraseDisk" => CreateEraseDiskOperation(request, record),
            "WhoIsLocking" => CreateWhoIsLockingOperation(request),
            "DelFromWebcacheV01" => CreateDelFromWebcacheV01Operation(request),
            "GetMillisecondsForGigabyteDeletion" => CreateGetMillisecondsForGigabyteDeletionOperation(request),
            _ => throw new ArgumentException($"Unknown operation type: {request.MessageType}", nameof(request))
        };

        // The logger is set after the builder returns. An operation that does not derive from
        // BaseAgentOperation, or a call with no logger, leaves it unset.
        if (operation is BaseAgentOperation baseOperation && logger != null)
        {
            baseOperation.SetLogger(logger);
        }

        return operation;
    }

    private static EraseFreeSpaceAdvancedOperation CreateEraseFreeSpaceAdvancedOperation(AgentRequest request, ILogger? logger,
        ErasureRecordSession? record)
    {
        if (request.Payload == null)
        {
            throw new ArgumentException("EraseFreespace operation requires a payload.", nameof(request));
        }

        // This message reads the drive number from the "diskId" key, while EraseRegion and
        // EraseDisk read it from "driveId".
        if (!request.Payload.TryGetValue("diskId", out var diskIdObj) || diskIdObj == null)
        {
            throw new ArgumentException("EraseFreespace operation requires 'diskId' parameter.", nameof(request));
        }

        if (!request.Payload.TryGetValue("regionNumber", out var regionNumberObj) || regionNumberObj == null)
        {
            throw new ArgumentException("EraseFreespace operation requires 'regionNumber' parameter.", nameof(request));
        }

        // Both numbers go through GetUInt32FromPayload, so a negative or non-numeric value throws
        // here.
        uint driveId = GetUInt32FromPayload(diskIdObj);
        uint regionNumber = GetUInt32FromPayload(regionNumberObj);
        // The && short-circuits, so an absent key yields false without calling the converter; the
        // same pattern gives each of the next three flags a default of false.
        bool analyzeOnly = request.Payload.TryGetValue("analyzeOnly", out var analyzeOnlyObj) && GetBooleanFromPayload(analyzeOnlyObj);
        bool doClusterTips = request.Payload.TryGetValue("doClusterTips", out var tipsObj) && GetBooleanFromPayload(tipsObj);
        bool doFsRecords = request.Payload.TryGetValue("doFsRecords", out var fsRecordsObj) && GetBooleanFromPayload(fsRecordsObj);
        bool doFreeSpace = request.Payload.TryGetValue("doFreeSpace", out var freeObj) && GetBooleanFromPayload(freeObj);
        // The method key is optional. When it is present and non-null it must be a defined numeric
        // value, so "method": 99 throws ArgumentException rather than falling back to the default.
        var method = EraseMethodInfo.Default;
        if (request.Payload.TryGetValue("method", out var methodObj) && methodObj != null)
        {
            method = ToEraseMethod(GetInt32FromPayload(methodObj));
        }

        // The target identity is taken from the whole payload by AgentProtocol.GetTargetIdentity,
        // not from a single key read here.
        return new EraseFreeSpaceAdvancedOperation(request.RequestId, driveId, regionNumber, analyzeOnly,
            doClusterTips, doFsRecords, doFreeSpace, method, record, AgentProtocol.GetTargetIdentity(request.Payload));
    }

    private static ProcessTrashOperation CreateProcessTrashOperation(AgentRequest request, ErasureRecordSession? record,
        string? recordTask, string? clientSid)
    {
        if (request.Payload == null)
        {
            throw new ArgumentException("ProcessTrash operation requires a payload.", nameof(request));
        }

        // ProcessTrash comes only from a client started as administrator (NamedPipeServer refuses it to others)
        var userSid = request.Payload.TryGetValue("userSid", out var sidObj)
            ? TrashOwner.ForClient(GetStringFromPayload(sidObj), clientSid, isAdministrator: true)
            : TrashOwner.ForClient(null, clientSid);

        // The method is parsed after the owner and the flag, so a bad method is reported only
        // after those reads succeed.
        bool analyzeOnly = request.Payload.TryGetValue("analyzeOnly", out var analyzeOnlyObj) && GetBooleanFromPayload(analyzeOnlyObj);
        var method = EraseMethodInfo.Default;
        if (request.Payload.TryGetValue("method", out var methodObj) && methodObj != null)
        {
            method = ToEraseMethod(GetInt32FromPayload(methodObj));
        }

        // This constructor takes the method before analyzeOnly, the reverse of the free-space
        // builder's order.
        return new ProcessTrashOperation(request.RequestId, userSid, method, analyzeOnly, record, recordTask);
    }

    private static RunListOperation CreateRunListOperation(AgentRequest request, ErasureRecordSession? record, string? recordTask)
    {
        if (request.Payload == null)
        {
            throw new ArgumentException("RunList operation requires a payload.", nameof(request));
        }

        // A missing or null "files" key is rejected here, before any conversion is attempted.
        if (!request.Payload.TryGetValue("files", out var filesObj) || filesObj == null)
        {
            throw new ArgumentException("RunList operation requires 'files' parameter as an array of strings.", nameof(request));
        }

        // Helper.GetObjectFromPayload converts the value to a List<string>; a null result throws.
        // An empty list still passes this point.
        var fileList = Helper.GetObjectFromPayload<List<string>>(filesObj)
                       ?? throw new ArgumentException("list cannot be null.");

        bool analyzeOnly = request.Payload.TryGetValue("analyzeOnly", out var analyzeOnlyObj) && GetBooleanFromPayload(analyzeOnlyObj);
        bool ignoreSSD = request.Payload.TryGetValue("ignoreSSD", out var ignoreSSDObj) && GetBooleanFromPayload(ignoreSSDObj);
        var method = EraseMethodInfo.Default;
        if (request.Payload.TryGetValue("method", out var methodObj) && methodObj != null)
        {
            method = ToEraseMethod(GetInt32FromPayload(methodObj));
        }

        // Following links is off unless the payload sets "followLinks" to true.
        bool followLinks = request.Payload.TryGetValue("followLinks", out var followLinksObj) && GetBooleanFromPayload(followLinksObj);
        return new RunListOperation(request.RequestId, fileList, method, analyzeOnly,
            followLinks, record, recordTask);
    }

    private static MoveFilesOperation CreateMoveFilesOperation(AgentRequest request, ErasureRecordSession? record, string? recordTask)
    {
        if (request.Payload == null)
        {
            throw new ArgumentException("MoveFiles operation requires a payload.", nameof(request));
        }

        // Both "list" and "target" must be present and non-null before either is converted.
        if (!request.Payload.TryGetValue("list", out var listObj) || listObj == null)
        {
            throw new ArgumentException("MoveFiles operation requires 'list' parameter.", nameof(request));
        }

        if (!request.Payload.TryGetValue("target", out var targetObj) || targetObj == null)
        {
            throw new ArgumentException("MoveFiles operation requires 'target' parameter.", nameof(request));
        }

        // The target is converted through Helper.GetObjectFromPayload<string>, not
        // GetStringFromPayload like the other string parameters. An empty list passes here and is
        // rejected later by MoveFilesOperation.Validate.
        var list = Helper.GetObjectFromPayload<List<string>>(listObj) ?? throw new ArgumentException("list cannot be null.");
        var target = Helper.GetObjectFromPayload<string>(targetObj) ?? throw new ArgumentException("target cannot be null.");

        var method = EraseMethodInfo.Default;
        if (request.Payload.TryGetValue("method", out var methodObj) && methodObj != null)
        {
            method = ToEraseMethod(GetInt32FromPayload(methodObj));
        }

        // This operation takes no analyzeOnly flag; only the paths, target, method and record data
        // are passed on.
        return new MoveFilesOperation(request.RequestId, list, target, method, record, recordTask);
    }

    private static EraseRegionOperation CreateEraseRegionOperation(AgentRequest request, SafeEraseEngine engine,
        ErasureRecordSession? record)
    {
        if (request.Payload == null)
        {
            throw new ArgumentException("EraseRegion operation requires a payload.", nameof(request));
        }

        if (!request.Payload.TryGetValue("driveId", out var driveIdObj) || driveIdObj == null)
        {
            throw new ArgumentException("EraseRegion operation requires 'driveId' parameter.", nameof(request));
        }

        if (!request.Payload.TryGetValue("regionNumber", out var regionNumberObj) || regionNumberObj == null)
        {
            throw new ArgumentException("EraseRegion operation requires 'regionNumber' parameter.", nameof(request));
        }

        // Unlike EraseFreespace, this message reads its drive number from the "driveId" key.
        uint driveId = GetUInt32FromPayload(driveIdObj);
        uint regionNumber = GetUInt32FromPayload(regionNumberObj);
        bool analyzeOnly = request.Payload.TryGetValue("analyzeOnly", out var analyzeOnlyObj) && GetBooleanFromPayload(analyzeOnlyObj);
        bool ignoreSSD = request.Payload.TryGetValue("ignoreSSD", out var ignoreSSDObj) && GetBooleanFromPayload(ignoreSSDObj);
        _ = request.Payload.TryGetValue("reportPath", out var reportPathObj) && GetStringFromPayload(reportPathObj) is { } reportPath;
        var method = EraseMethodInfo.Default;
        if (request.Payload.TryGetValue("method", out var methodObj) && methodObj != null)
        {
            method = ToEraseMethod(GetInt32FromPayload(methodObj));
        }

        return new EraseRegionOperation(request.RequestId, driveId, regionNumber, method, analyzeOnly,
            AgentProtocol.GetTargetIdentity(request.Payload), record);
    }

    private static EraseDiskOperation CreateEraseDiskOperation(AgentRequest request, ErasureRecordSession? record)
    {
        if (request.Payload == null)
        {
            throw new ArgumentException("EraseDisk operation requires a payload.", nameof(request));
        }

        if (!request.Payload.TryGetValue("driveId", out var driveIdObj) || driveIdObj == null)
        {
            throw new ArgumentException("EraseDisk operation requires 'driveId' parameter.", nameof(request));
        }

        // A whole-disk erase needs only the drive number and no region.
        uint driveId = GetUInt32FromPayload(driveIdObj);
        bool analyzeOnly = request.Payload.TryGetValue("analyzeOnly", out var analyzeOnlyObj) && GetBooleanFromPayload(analyzeOnlyObj);
        bool ignoreSSD = request.Payload.TryGetValue("ignoreSSD", out var ignoreSSDObj) && GetBooleanFromPayload(ignoreSSDObj);
        var method = EraseMethodInfo.Default;
        if (request.Payload.TryGetValue("method", out var methodObj) && methodObj != null)
        {
            method = ToEraseMethod(GetInt32FromPayload(methodObj));
        }

        // Besides the target identity, the payload supplies the format-after-erase choice through
        // AgentProtocol.GetFormatAfterErase.
        return new EraseDiskOperation(request.RequestId, driveId, method, analyzeOnly,
            AgentProtocol.GetTargetIdentity(request.Payload), record, AgentProtocol.GetFormatAfterErase(request.Payload));
    }

    private static WhoIsLockingOperation CreateWhoIsLockingOperation(AgentRequest request)
    {
        if (request.Payload == null)
        {
            throw new ArgumentException("WhoIsLocking operation requires a payload.", nameof(request));
        }

        if (!request.Payload.TryGetValue("path", out var pathObj) || pathObj == null)
        {
            throw new ArgumentException("WhoIsLocking operation requires 'path' parameter.", nameof(request));
        }

        // A JSON null token passes the presence check above but converts to null, which is
        // rejected here.
        string path = GetStringFromPayload(pathObj) ?? throw new ArgumentException("path cannot be null.");

        return new WhoIsLockingOperation(request.RequestId, path);
    }

    private static DelFromWebcacheV01Operation CreateDelFromWebcacheV01Operation(AgentRequest request)
    {
        if (request.Payload == null)
        {
            throw new ArgumentException("DelFromWebcacheV01 operation requires a payload.", nameof(request));
        }

        if (!request.Payload.TryGetValue("path", out var pathObj) || pathObj == null)
        {
            throw new ArgumentException("DelFromWebcacheV01 operation requires 'path' parameter.", nameof(request));
        }

        if (!request.Payload.TryGetValue("toDelete", out var toDeleteObj) || toDeleteObj == null)
        {
            throw new ArgumentException("DelFromWebcacheV01 operation requires 'toDelete' parameter.", nameof(request));
        }

        // Both strings are converted only after both keys are known to be present, so a missing
        // "toDelete" is reported before any conversion.
        string path = GetStringFromPayload(pathObj) ?? throw new ArgumentException("path cannot be null.");
        string toDelete = GetStringFromPayload(toDeleteObj) ?? throw new ArgumentException("toDelete cannot be null.");

        return new DelFromWebcacheV01Operation(request.RequestId, path, toDelete);
    }

    /// <summary>
    /// No payload is read, so this message is accepted even when Payload is null.
    /// </summary>
    private static GetMillisecondsForGigabyteDeletionOperation CreateGetMillisecondsForGigabyteDeletionOperation(AgentRequest request)
    {
        return new GetMillisecondsForGigabyteDeletionOperation(request.RequestId);
    }
}

/*
 * Takes requests from client applications and either answers them on the spot or runs them as
 * queued operations. ProcessRequestAsync records each request in a session from SessionManager and
 * first offers it to TryProcessSimpleRequest, which covers pings, log entries, erasure-record
 * lifecycle and signing settings, cancellation, reset for sale and drive or trash queries. Any
 * other message becomes an operation from OperationFactory that runs through the OperationQueue,
 * limited by maxConcurrentOperations. A request naming an erasure record must match a record in
 * progress for the caller's SID. Each queued request registers under its id in
 * AgentRequestCancellation, so a later Cancel message with that id can stop it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Agent.Communication;
using MelsaRa.SafeErase.Agent.Operations;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Platform.Security;
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;

namespace MelsaRa.SafeErase.Agent.Coordination;

/// <summary>
/// Central coordinator that manages operation execution, parallelism, and session isolation.
/// </summary>
public class ServiceCoordinator : IDisposable
{
    private readonly ILogger _logger;
    private readonly SafeEraseEngine _engine;
    private readonly OperationQueue _operationQueue;
    private readonly SessionManager _sessionManager;
    private readonly ErasureRecordRecorder _records;
    /// <summary>
    /// Shared between ProcessRequestAsync, which registers each queued request under its id, and
    /// the Cancel message, which looks that id up; this is how one request can stop another.
    /// </summary>
    private readonly AgentRequestCancellation _requestCancellation = new();
    /// <summary>
    /// The same settings instance is handed to ErasureRecordSigning.ForService in the constructor
    /// and is changed by the timestamping and certificate messages below. Signing status payloads
    /// are always built from it.
    /// </summary>
    private readonly ErasureRecordSigningSettings _signingSettings = ErasureRecordSigningSettings.ForThisComputer();
    private readonly ResetForSaleService _resetForSale = ResetForSaleService.ForThisComputer();
    /// <summary>
    /// Held only by StampPendingRecords, so that two stamping passes never run over the record
    /// folder at once.
    /// </summary>
    private readonly object _stampLock = new();
    /// <summary>
    /// Set at the end of Dispose so that a second call returns at once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Payload values may arrive as Json.NET tokens or as plain objects, so both are turned into a
    /// uint here. For example, a JToken holding 3 gives 3u, and a boxed long 5 gives 5u. A negative
    /// number or a non-numeric string throws, and TryProcessSimpleRequest's catch turns that into
    /// an error response.
    /// </summary>
    private static uint GetUInt32FromPayload(object value) =>
        value is JToken token ? token.Value<uint>() : Convert.ToUInt32(value);

    /// <summary>
    /// Defaults to four concurrent operations. A null sessionTimeout is passed on to SessionManager
    /// unchanged.
    /// </summary>
    public ServiceCoordinator(
        ILogger logger,
        int maxConcurrentOperations = 4,
        TimeSpan? sessionTimeout = null)
    {
        // A null logger fails here, before any component that would share it is built.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _engine = new SafeEraseEngine();
        _operationQueue = new OperationQueue(_logger, maxConcurrentOperations);
        _sessionManager = new SessionManager(_logger, sessionTimeout);
        var store = ErasureRecordStore.ForThisComputer();
        // One store is created and given to both the recorder and its signing, so records and
        // their signatures end up in the same place.
        _records = new ErasureRecordRecorder(store, ErasureRecordSigning.ForService(store, _signingSettings));
    }

    #region Request Processing

    /// <summary>
    /// Processes a request from a client application.
    /// </summary>
    /// <param name="request">The agent request.</param>
    /// <param name="progressCallback">Callback for progress updates.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="sessionId">Optional session ID to join or create.</param>
    /// <param name="client">The verified identity of the connection the request came over, if any.</param>
    /// <param name="isClientConnected">
    /// True while the caller can still take delivery of a response, used to hold a mutating
    /// operation back once its requester has gone (see OperationQueue.EnqueueAsync).
    /// </param>
    /// <returns>The agent response.</returns>
    public async Task<AgentResponse> ProcessRequestAsync(
        AgentRequest request,
        Action<ProgressUpdate> progressCallback,
        CancellationToken cancellationToken,
        string? sessionId = null,
        ClientAccount? client = null,
        Func<bool>? isClientConnected = null)
    {
        // Any exception not handled further in becomes an Error response in the outer catch, so
        // callers always get an AgentResponse back.
        try
        {
            _logger.LogInformation("Processing request {RequestId} of type {MessageType}",
                request.RequestId, request.MessageType);

            // Create or validate session
            sessionId = _sessionManager.CreateOrGetSession(sessionId);
            // From here on, every return path calls CompleteOperation for this request id with its
            // success flag, including refusals, simple requests and failures.
            _sessionManager.RecordOperation(sessionId, request.RequestId, request.MessageType);

            // Check for simple requests that don't require queueing
            if (TryProcessSimpleRequest(request, client, out var simpleResponse))
            {
                // TryProcessSimpleRequest always assigns a response before returning true, which
                // is what makes the null-forgiving operator hold.
                _sessionManager.CompleteOperation(sessionId, request.RequestId, simpleResponse!.Success);
                return simpleResponse;
            }

            // A request naming an erasure record belongs to the record, and
            // may only be served when that record is in progress now
            ErasureRecordSession? recordSession = null;
            // A null reference means the request is not tied to any erasure record and goes on
            // with recordSession and task left null.
            var recordReference = AgentProtocol.GetErasureRecordReference(request.Payload);
            if (recordReference != null)
            {
                // The lookup is made with the caller's SID. A record begun by another account, or
                // one already completed or never begun, is not returned.
                recordSession = _records.Find(recordReference.RecordId, client?.Sid);
                if (recordSession is null)
                {
                    _logger.LogWarning(
                        "Request {RequestId} names erasure record {RecordId}, which is not in progress for this account; it is refused",
                        request.RequestId, recordReference.RecordId);
                    _sessionManager.CompleteOperation(sessionId, request.RequestId, false);
                    // The refusal comes back before any operation is built, so nothing is queued
                    // or erased for a record that is not in progress.
                    return UnknownRecordResponse(request.RequestId, recordReference.RecordId);
                }
            }

            // Only ArgumentException from the factory is handled here, as an invalid request. Any
            // other exception goes to the outer catch.
            IAgentOperation operation;
            try
            {
                // The record session and the task named in the reference travel into the
                // operation, together with the caller's SID.
                operation = OperationFactory.CreateOperation(request, _engine, _logger, recordSession, recordReference?.Task, client?.Sid);
            }
            catch (ArgumentException ex)
            {
                _logger.LogWarning(ex, "Invalid operation request {RequestId}", request.RequestId);
                _sessionManager.CompleteOperation(sessionId, request.RequestId, false);
                return new AgentResponse
                {
                    RequestId = request.RequestId,
                    MessageType = "Error",
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }

            // Validation happens before progress is hooked up and before queueing, so an operation
            // that fails it never runs and sends no progress. A null error text gets a default
            // message.
            if (!operation.Validate(out var validationError))
            {
                _logger.LogWarning(
                    "Operation validation failed for request {RequestId}: {Error}",
                    request.RequestId,
                    validationError);
                _sessionManager.CompleteOperation(sessionId, request.RequestId, false);
                return new AgentResponse
                {
                    RequestId = request.RequestId,
                    MessageType = "Error",
                    Success = false,
                    ErrorMessage = validationError ?? "Operation validation failed."
                };
            }

            // Subscribe to progress updates
            operation.ProgressChanged += progressCallback;

            // Enqueue and execute operation, observing a per-request token
            _logger.LogInformation("Enqueueing operation {RequestId} to operation queue", request.RequestId);

            // Register this request's own cancellation before it queues, so a Cancel for its requestId can
            // reach it whether it is still waiting its turn or already on the engine. The registration is
            // disposed (and so removed) whatever happens below, including cancellation before dispatch.
            using var cancellation = _requestCancellation.Register(request.RequestId, cancellationToken, client?.Sid);

            // The token given to the queue is the registration's own token. It fires either for
            // the caller's cancellationToken or for a Cancel message with this request id.
            OperationResult result;
            try
            {
                // The when filter on the catch below handles only cancellation of this request's
                // token while it waits. Any other OperationCanceledException reaches the outer
                // catch and becomes an error with its message.
                result = await _operationQueue.EnqueueAsync(operation, cancellation.Token, isClientConnected, client?.Sid);
            }
            catch (OperationCanceledException) when (cancellation.Token.IsCancellationRequested)
            {
                // Cancelled while waiting for a turn: it never ran, so there is nothing to report as done
                result = new OperationResult { Success = false, ErrorMessage = "Operation was cancelled" };
            }

            // A run counts as cancelled only if it failed and the token was cancelled. An
            // operation that succeeded even though a cancel came late stays a plain success, with
            // no Cancelled code.
            var wasCancelled = !result.Success && cancellation.Token.IsCancellationRequested;
            if (wasCancelled)
            {
                _logger.LogInformation("Operation {RequestId} cancelled", request.RequestId);
            }

            // The session is completed before the final progress is sent, so a callback that
            // throws cannot leave the operation open.
            _sessionManager.CompleteOperation(sessionId, request.RequestId, result.Success);

            // Send final progress
            var finalProgress = new ProgressUpdate
            {
                RequestId = request.RequestId,
                OperationType = request.MessageType,
                PercentComplete = 100,
                PassCurrent = 1,
                PassTotal = 1,
                BytesProcessed = 0,
                // A list without a step would reach the client as a nameless found item
                ProcessStep = request.MessageType is "RunList" or "ProcessTrash" ? (int)ListEraseProcessingStep.RunComplete : 0
            };
            // A final 100% update is sent for failures and cancellations as well as successes. For
            // RunList and ProcessTrash it carries the RunComplete step, and for every other type
            // it carries 0.
            progressCallback(finalProgress);

            // The result's data and error message are passed through unchanged. ErrorCode is
            // "Cancelled" only when wasCancelled is true and is null otherwise.
            return new AgentResponse
            {
                RequestId = request.RequestId,
                MessageType = result.Success ? "Complete" : "Error",
                Success = result.Success,
                Payload = result.Data,
                ErrorMessage = result.ErrorMessage,
                ErrorCode = wasCancelled ? "Cancelled" : null
            };
        }
        catch (Exception ex)
        {
            // The outer catch covers both the simple and the queued paths.
            _logger.LogError(ex, "Error processing request {RequestId}", request.RequestId);
            // sessionId still holds whatever was last assigned. It is null only when the caller
            // passed none and CreateOrGetSession did not return.
            if (sessionId != null)
            {
                _sessionManager.CompleteOperation(sessionId, request.RequestId, false);
            }

            return new AgentResponse
            {
                RequestId = request.RequestId,
                MessageType = "Error",
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>The refusal for a request that names an erasure record nobody has in progress.</summary>
    internal static AgentResponse UnknownRecordResponse(string requestId, Guid recordId) =>
        new()
        {
            RequestId = requestId,
            MessageType = "Error",
            Success = false,
            ErrorMessage = $"The erasure record {recordId} is not in progress for this account; nothing was erased."
        };

    /// <summary>
    /// Processes simple requests that don't require operation queueing.
    /// </summary>
    private bool TryProcessSimpleRequest(AgentRequest request, ClientAccount? client, out AgentResponse? response)
    {
        // The response starts out as a success. Each case below only adds a payload or switches it
        // to a failure, so a case that just breaks reports Complete.
        response = new AgentResponse
        {
            RequestId = request.RequestId,
            MessageType = "Complete",
            Success = true
        };

        try
        {
            // The message type alone decides whether a request is simple. Any unmatched type
            // reaches the default case and goes on to the queued path.
            switch (request.MessageType)
            {
                case "Ping":
                    // Just acknowledge
                    break;

                case "WriteToLog":
                    // A client's entry for the agent log
                    _logger.LogInformation("{Account}: {LogEntry}", client?.Name, request.Payload?.GetValueOrDefault("logEntry"));
                    break;

                // A missing or unreadable recordStart is refused before anything is written.
                case "BeginErasureRecord":
                    var start = AgentProtocol.GetErasureRecordStart(request);
                    if (start == null)
                    {
                        response.Success = false;
                        response.ErrorMessage = "Missing or invalid recordStart";
                        break;
                    }
                    // The record is bound to the caller's name and SID. Later lookups by
                    // ProcessRequestAsync and Complete pass the SID back, so only that account can
                    // use the record.
                    var begun = _records.Begin(start, client?.Name, client?.Sid);
                    _logger.LogInformation("Erasure record {RecordId} begun for {Account}", begun.RecordId, client?.Name);
                    response.Payload = new Dictionary<string, object?>
                    {
                        ["recordId"] = begun.RecordId.ToString("D")
                    };
                    break;

                case "SetErasureRecordTimestamping":
                {
                    // The request names the switch and the timestamping authority.
                    var (enabled, url) = AgentProtocol.GetTimestamping(request);
                    // A timestamp setting from group policy always wins, and the request is
                    // refused without touching the machine setting.
                    if (_signingSettings.IsTimestampSetByPolicy)
                    {
                        response.Success = false;
                        response.ErrorMessage = "Timestamps are set by group policy.";
                    }
                    else
                    {
                        try
                        {
                            // An ArgumentException from here, for a value the settings will not
                            // take, becomes the error message instead of going to the general
                            // catch.
                            _signingSettings.SetMachineTimestamping(enabled, url);
                            _logger.LogInformation("Timestamps of erasure records {State}, authority {Url}",
                                enabled ? "on" : "off", url ?? "http://timestamp.digicert.com");
                        }
                        catch (ArgumentException ex)
                        {
                            response.Success = false;
                            response.ErrorMessage = ex.Message;
                        }
                    }
                    // The current signing status is returned whether or not the change was
                    // accepted, so the client sees the state in force.
                    response.Payload = AgentProtocol.CreateErasureRecordSigningPayload(RecordSigningStatus.Of(_records.Sealer, _signingSettings));
                    break;
                }

                case "StampPendingErasureRecords":
                    // Stamping runs inside the request, so the reply waits for the whole pass. The
                    // payload holds the number of records stamped.
                    response.Payload = new Dictionary<string, object?>
                    {
                        ["stamped"] = StampPendingRecords()
                    };
                    break;

                case "GetErasureRecordChain":
                    // A null Chain means there is no record store here, which is reported as an
                    // error rather than as an empty chain.
                    var chainReport = _records.Chain?.Verify();
                    if (chainReport is null)
                    {
                        response.Success = false;
                        response.ErrorMessage = "This computer keeps no store of erasure records.";
                        break;
                    }
                    response.Payload = AgentProtocol.CreateErasureRecordChainPayload(chainReport);
                    break;

                case "DeleteErasureRecord":
                    // The id is parsed before anything is deleted. A missing or invalid id is
                    // refused at once.
                    var deletedId = AgentProtocol.GetErasureRecordId(request.Payload);
                    if (deletedId is null)
                    {
                        response.Success = false;
                        response.ErrorMessage = "Missing or invalid recordId";
                        break;
                    }
                    try
                    {
                        // The deletion is attributed to the caller's name, and the reply carries
                        // the sequence number of the deletion note.
                        var note = _records.DeleteRecord(deletedId.Value, client?.Name);
                        response.Payload = new Dictionary<string, object?> { ["deletionNote"] = note.Sequence };
                    }
                    catch (Exception ex)
                        when (ex is KeyNotFoundException or InvalidOperationException or IOException or TimeoutException)
                    {
                        // nothing by that id, in progress, or the store would not take the
                        // record or the deletion note
                        _logger.LogWarning("DeleteErasureRecord {RecordId} refused: {Message}", deletedId, ex.Message);
                        response.Success = false;
                        response.ErrorMessage = ex.Message;
                    }
                    break;

                case "GetErasureRecordSigning":
                    // Reads the status only. Nothing changes.
                    response.Payload = AgentProtocol.CreateErasureRecordSigningPayload(RecordSigningStatus.Of(_records.Sealer, _signingSettings));
                    break;

                case "SetErasureRecordSigningCertificate":
                    // Only what can lead to a certificate is accepted, and the caller
                    // sees the whole verdict of the provider.
                    var thumbprint = AgentProtocol.GetErasureRecordSigningCertificate(request);
                    // certificateError stays null only when policy does not set the certificate
                    // and the thumbprint is either blank or normalizes and passes
                    // CheckCompanyCertificate. Only then is anything stored.
                    string? certificateError = null;
                    // Policy blocks both setting and removing a certificate.
                    if (_signingSettings.IsCertificateSetByPolicy)
                    {
                        certificateError = "The company certificate is set by group policy.";
                    }
                    else if (!string.IsNullOrWhiteSpace(thumbprint))
                    {
                        // A thumbprint that is neither SHA-1 nor SHA-256 normalizes to null and is
                        // refused without asking the provider.
                        var normalized = EnterpriseCertificateProvider.NormalizeThumbprint(thumbprint);
                        certificateError = normalized is null
                            ? "Not a SHA-1 or SHA-256 thumbprint."
                            : ErasureRecordSigning.CheckCompanyCertificate(new EnterpriseCertificateProvider(normalized));
                    }
                    if (certificateError is null)
                    {
                        // A blank thumbprint reaches this point without any check and is stored as
                        // given, which the log reports as "removed".
                        _signingSettings.SetMachineCertificate(thumbprint);
                        _logger.LogInformation("Company certificate for erasure records {Action}: {Thumbprint}",
                            string.IsNullOrWhiteSpace(thumbprint) ? "removed" : "set", thumbprint);
                    }
                    else
                    {
                        _logger.LogWarning("Company certificate {Thumbprint} for erasure records refused: {Error}",
                            thumbprint, certificateError);
                        response.Success = false;
                        response.ErrorMessage = certificateError;
                    }
                    // As with timestamping, the current signing status comes back on success and
                    // on refusal alike.
                    response.Payload = AgentProtocol.CreateErasureRecordSigningPayload(RecordSigningStatus.Of(_records.Sealer, _signingSettings));
                    break;

                case "CompleteErasureRecord":
                    var completedId = AgentProtocol.GetErasureRecordId(request.Payload);
                    var end = AgentProtocol.GetErasureRecordEnd(request);
                    // The id and the end data are both required. If either is missing, the record
                    // is left in progress.
                    if (completedId is null || end is null)
                    {
                        response.Success = false;
                        response.ErrorMessage = "Missing or invalid recordId or recordEnd";
                        break;
                    }
                    try
                    {
                        // Completion is checked against the caller's SID, like the lookup in
                        // ProcessRequestAsync.
                        var result = _records.Complete(completedId.Value, end, client?.Sid);
                        response.Payload = AgentProtocol.CreateErasureRecordResultPayload(result);
                    }
                    catch (KeyNotFoundException ex)
                    {
                        _logger.LogWarning("CompleteErasureRecord {RecordId} refused: {Message}", completedId, ex.Message);
                        response.Success = false;
                        response.ErrorMessage = ex.Message;
                    }
                    break;

                case "Cancel":
                    var cancelRequestId = AgentProtocol.GetCancelRequestId(request);
                    if (cancelRequestId == null)
                    {
                        response.Success = false;
                        response.ErrorMessage = "Missing requestId";
                        break;
                    }
                    // Administrator status is passed along with the caller's SID. Another
                    // account's request can only be stopped under the rules of
                    // AgentRequestCancellation.
                    var cancelResult = _requestCancellation.Cancel(
                        cancelRequestId, client?.Sid, client?.IsAdministrator ?? false);
                    if (cancelResult == AgentRequestCancellation.CancelResult.Refused)
                    {
                        _logger.LogWarning("Cancel of request {CancelRequestId} refused: it belongs to another account", cancelRequestId);
                        response.Success = false;
                        response.ErrorMessage = "The request belongs to another account.";
                        break;
                    }
                    // The running flag is true only for Cancelled. Any other result that is not
                    // Refused reports false.
                    var cancelled = cancelResult == AgentRequestCancellation.CancelResult.Cancelled;
                    _logger.LogInformation("Cancel of request {CancelRequestId}: {State}",
                        cancelRequestId, cancelled ? "cancelled" : "not running, remembered in case it starts");
                    response.Payload = new Dictionary<string, object?>
                    {
                        ["running"] = cancelled
                    };
                    break;

                case "PrepareResetForSale":
                case "CheckResetForSale":
                    // Prepare and Check share the same parsing, so a missing or invalid request is
                    // refused in the same way for both.
                    var resetRequest = AgentProtocol.GetResetForSaleRequest(request);
                    if (resetRequest == null)
                    {
                        response.Success = false;
                        response.ErrorMessage = "Missing or invalid resetForSaleRequest";
                        break;
                    }
                    var resetCheck = request.MessageType == "CheckResetForSale"
                        ? _resetForSale.Check(resetRequest, client?.Sid)
                        : _resetForSale.Prepare(resetRequest, client?.Sid, client?.Name);
                    response.Payload = AgentProtocol.CreateResetForSaleCheckPayload(resetCheck);
                    // A Prepare that yields no job id fails, but the check payload set above stays
                    // in the response so the client can see which conditions were not met.
                    if (request.MessageType == "PrepareResetForSale" && resetCheck.JobId is null)
                    {
                        response.Success = false;
                        response.ErrorMessage = "Conditions not met";
                    }
                    break;

                case "CancelResetForSale":
                    // Succeeds as long as Cancel does not throw. There is no identity or job id
                    // check here.
                    _resetForSale.Cancel();
                    break;

                case "StartResetForSale":
                    // Start returns null when it started and a reason text when it did not. The
                    // job id is read from the request as it stands.
                    var notStartedReason = _resetForSale.Start(AgentProtocol.GetResetForSaleJobId(request));
                    if (notStartedReason != null)
                    {
                        _logger.LogWarning("Reset for sale not started: {Problem}", notStartedReason);
                        response.Success = false;
                        response.ErrorMessage = notStartedReason;
                    }
                    break;

                case "SetLogFolder":
                {
                    var folder = AgentProtocol.GetLogFolder(request);
                    var logFile = Logging.FileLoggerProvider.Current;
                    // All three conditions are needed. The error text names the first one that
                    // fails, checked in that order. For example, outside fortress mode with no
                    // folder, the reply is the rescue environment message.
                    if (!SharedConfig.IsFortressMode || folder is null || logFile is null)
                    {
                        response.Success = false;
                        response.ErrorMessage = !SharedConfig.IsFortressMode ? "Only available in the rescue environment"
                            : folder is null ? "Missing or invalid folder" : "No file log";
                        break;
                    }
                    try
                    {
                        // MoveTo returns the new path of the log file, which is sent back to the
                        // client.
                        var movedTo = logFile.MoveTo(folder);
                        _logger.LogInformation("Log moved to {LogFile}", movedTo);
                        response.Payload = new Dictionary<string, object?> { ["logFile"] = movedTo };
                    }
                    catch (Exception ex)
                    {
                        // Any failure while moving is reported and the log stays where it was.
                        _logger.LogError(ex, "Moving the log to {Folder} failed", folder);
                        response.Success = false;
                        response.ErrorMessage = ex.Message;
                    }
                    break;
                }

                case "GetMaxActionsPossible":
                    response.Payload = new Dictionary<string, object?>
                    {
                        ["maxActions"] = SafeErase.Function.Platform.Eal.GetMaxActionPossibleOneTime()
                    };
                    break;

                case "RefreshDrives":
                    // Succeeds with no payload unless RefreshDrives throws.
                    SafeErase.Function.Platform.Eal.RefreshDrives();
                    break;

                case "GetDriveCount":
                    response.Payload = new Dictionary<string, object?>
                    {
                        ["count"] = SafeErase.Function.Platform.Eal.GetDriveCount()
                    };
                    break;

                case "GetDriveRegionsCount":
                    // A missing diskId is a failure. A diskId that cannot be converted throws in
                    // GetUInt32FromPayload and is reported by the general catch.
                    if (request.Payload != null && request.Payload.TryGetValue("diskId", out var diskIdValue))
                    {
                        var diskId = GetUInt32FromPayload(diskIdValue);
                        response.Payload = new Dictionary<string, object?>
                        {
                            ["count"] = SafeErase.Function.Platform.Eal.GetDriveRegionsCount(diskId)
                        };
                    }
                    else
                    {
                        response.Success = false;
                        response.ErrorMessage = "GetDriveRegionsCount requires 'diskId' parameter.";
                    }
                    break;

                case "GetDriveProperty":
                    if (request.Payload != null && request.Payload.TryGetValue("driveNumber", out var driveNumValue))
                    {
                        var driveNumber = GetUInt32FromPayload(driveNumValue);
                        var driveProperty = SafeErase.Function.Platform.Eal.GetDriveProperty(driveNumber);
                        response.Payload = new Dictionary<string, object?>
                        {
                            ["property"] = driveProperty ?? new DriveProperty()
                        };
                    }
                    else
                    {
                        response.Success = false;
                        response.ErrorMessage = "GetDriveProperty requires 'driveNumber' parameter.";
                    }
                    break;

                case "GetAllDriveProperties":
                    response.Payload = new Dictionary<string, object?>
                    {
                        ["properties"] = SafeErase.Function.Platform.Eal.GetAllDriveProperties()
                    };
                    break;

                case "GetRegionProperty":
                    // Both keys are required. If either is missing, the reply is the parameters
                    // error and no Eal call is made.
                    if (request.Payload != null
                        && request.Payload.TryGetValue("diskId", out var diskIdVal)
                        && request.Payload.TryGetValue("regionNumber", out var regionNumVal))
                    {
                        var diskId = GetUInt32FromPayload(diskIdVal);
                        var regionNumber = GetUInt32FromPayload(regionNumVal);
                        var regionProperty = SafeErase.Function.Platform.Eal.GetRegionProperty(diskId, regionNumber);
                        response.Payload = new Dictionary<string, object?>
                        {
                            ["property"] = regionProperty ?? new RegionProperty()
                        };
                    }
                    else
                    {
                        response.Success = false;
                        response.ErrorMessage = "GetRegionProperty requires 'diskId' and 'regionNumber' parameters.";
                    }
                    break;

                case "EnumerateTrashFiles":
                    // Both keys must be present, though either value may be null. A null userSid
                    // is passed to TrashOwner.ForClient as null.
                    if (request.Payload != null
                        && request.Payload.TryGetValue("userSid", out var userSidValue)
                        && request.Payload.TryGetValue("getRecycleBinFolderPerDrive", out var getPerDriveValue))
                    {
                        string trashOwner;
                        try
                        {
                            // The request may only ever name the user it came from, or all users for an administrator
                            trashOwner = TrashOwner.ForClient(userSidValue?.ToString(), client?.Sid, client?.IsAdministrator ?? false);
                        }
                        catch (ArgumentException ex)
                        {
                            // A disallowed owner is refused with the message from TrashOwner. The
                            // break leaves the switch, so no files are listed.
                            response.Success = false;
                            response.ErrorMessage = ex.Message;
                            break;
                        }
                        // The per-drive flag is converted as given, and an unconvertible value
                        // throws into the general catch.
                        var getPerDrive = Convert.ToBoolean(getPerDriveValue);
                        var files = SafeErase.Function.SafeEraseEngine.ListTrashFiles(trashOwner, getPerDrive);
                        response.Payload = new Dictionary<string, object?>
                        {
                            ["count"] = files.Length,
                            ["files"] = files
                        };
                    }
                    else
                    {
                        response.Success = false;
                        response.ErrorMessage = "EnumerateTrashFiles requires 'userSid' and 'getRecycleBinFolderPerDrive' parameters.";
                    }
                    break;

                case "IsEalReady":
                    response.Payload = new Dictionary<string, object?>
                    {
                        ["ready"] = true
                    };
                    break;

                default:
                    // Only unmatched types return false. The prefilled response is then ignored
                    // and the request goes on to the queued path.
                    return false; // Not a simple request
            }

            // Every matched case, including the ones that failed, ends here as handled.
            return true;
        }
        catch (Exception ex)
        {
            // An exception in any case still counts as handled, so a simple request that throws is
            // answered with an error and never falls through to the queue.
            _logger.LogError(ex, "Error processing simple request {MessageType}", request.MessageType);
            response.Success = false;
            response.ErrorMessage = ex.Message;
            return true;
        }
    }

    /// <summary>
    /// Adds the timestamps that could not be had at signing to every finished
    /// record that is still waiting for its chain. Returns how many got one.
    /// </summary>
    public int StampPendingRecords()
    {
        // Without a record folder there is nothing to stamp, and the authority is not even looked
        // up.
        var folder = _records.Store.Folder;
        var authority = folder is null ? null : ErasureRecordSigning.Timestamps(_signingSettings);
        // A null authority means timestamps are not to be had, so the method returns 0 without
        // taking the lock.
        if (authority is null)
        {
            return 0;
        }
        // One pass at a time, so two requests cannot write the same record twice
        lock (_stampLock)
        {
            // A pass can both stamp some records and report an error. For example, 3 stamped and
            // then an unreachable authority logs both lines and returns 3.
            var (stamped, error) = RecordTimestamping.StampPending(folder, authority);
            if (stamped.Count > 0)
            {
                _logger.LogInformation("Timestamps added later to {Count} erasure records", stamped.Count);
            }
            if (error is not null)
            {
                _logger.LogWarning("Timestamp authority not reachable, the remaining erasure records are stamped later: {Error}", error);
            }
            // Only records stamped in this pass are counted. Records still waiting stay for a
            // later call.
            return stamped.Count;
        }
    }
    #endregion

    #region Dispose

    /// <summary>
    /// The operation queue and the session manager are disposed before the record recorder.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _logger.LogInformation("Disposing ServiceCoordinator");
        _operationQueue?.Dispose();
        _sessionManager?.Dispose();
        _records.Dispose();
        // The flag is set only after all three have been disposed.
        _disposed = true;
        _logger.LogInformation("ServiceCoordinator disposed");
    }

    #endregion
}

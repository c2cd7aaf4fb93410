using Newtonsoft.Json.Linq;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.ResetForSale;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Agent.Communication
{
    /// <summary>
    /// Named pipe client for communicating with the SafeErase Service
    /// </summary>
    public class NamedPipeAgentClient : IDisposable
    {
        private readonly Func<SafeEraseAgentClient> _clientFactory;
        private readonly SafeEraseAgentClient _client;
        private int _connectTimeoutMs = DefaultConnectTimeoutMs;
        private bool _disposed;
        private readonly CancellationTokenSource? _operationCts;

        /// <summary>
        /// Timeout for connecting to cancel a request that was abandoned on the client side
        /// (the cancel uses its own short-lived connection so that it can run while the
        /// erasure request itself is still owning the long running one).
        /// </summary>
        private const int CancelConnectTimeoutMs = 2000;

        private const int DefaultConnectTimeoutMs = 5000;

        /// <summary>
        /// Creates a client that communicates with the SafeErase Service on the local machine.
        /// </summary>
        public NamedPipeAgentClient() : this(() => new SafeEraseAgentClient("."))
        {
        }

        /// <summary>
        /// Creates a client using the specified factory. Each erasure request uses its own
        /// connection - allowing multiple erasures to run in parallel
        /// on the service instance.
        /// </summary>
        internal NamedPipeAgentClient(Func<SafeEraseAgentClient> clientFactory)
        {
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
            _client = _clientFactory();
            _client.ProgressChanged += OnClientProgressChanged;
        }

        /// <summary>
        /// Event raised when progress is received during an operation
        /// </summary>
        public event EventHandler<ProgressEventArgs>? ProgressChanged;

        private void OnClientProgressChanged(object? sender, ProgressEventArgs e) => ProgressChanged?.Invoke(this, e);

        /// <summary>
        /// Connect to agent with custom timeout and cancellation support
        /// </summary>
        /// <param name="timeoutMs">Connection timeout in milliseconds</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task ConnectAsync(int timeoutMs, CancellationToken cancellationToken = default)
        {
            await _client.ConnectAsync(timeoutMs, cancellationToken).ConfigureAwait(false);
            _connectTimeoutMs = timeoutMs;
        }

        /// <summary>
        /// Check if the client is connected
        /// </summary>
        public bool IsConnected => _client.IsConnected;

        public Task<AgentResponse> SendRequestAsync(
          string messageType,
          Dictionary<string, object>? payload,
          CancellationToken cancellationToken) =>
            _client.SendRequestAsync(messageType, payload, cancellationToken);



        /// <summary>
        /// Send request - each call is independent - with its own connection to the pipe - 
        /// this allows for multiple erasures at the same time on the service
        /// </summary>
        /// <returns></returns>
        /// <param name="messageType"></param>
        /// <param name="payload"></param>
        /// <param name="requestId"></param>
        /// <param name="cancellationToken"></param>
        public async Task<AgentResponse> SendRequestAsync(
        string messageType,
        Dictionary<string, object>? payload,
        string requestId,
        CancellationToken cancellationToken, bool inactivityTimeout = true)
        {
            using var client = _clientFactory();
            client.ProgressChanged += OnClientProgressChanged;
            try
            {
                await client.ConnectAsync(_connectTimeoutMs, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                client.ProgressChanged -= OnClientProgressChanged;
                throw;
            }

            try
            {
                return await client.SendRequestAsync(messageType, payload, cancellationToken, requestId, inactivityTimeout).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The service keeps erasing as long as a request is alive in the service
                // process, so a request that is abandoned here (a failed read, a timeout...)
                // would keep the service busy until its erasure finishes on its own. Ask the
                // service to stop the request.
                Shared.Lib.Base.Logging.Internals.Log?.Warning($"Agent request {messageType} {requestId} abandoned ({ex.GetType().Name}: {ex.Message}), cancelling it in the agent");
                _ = Task.Run(() => CancelRequestAsync(requestId));
                throw;
            }
            finally
            {
                client.ProgressChanged -= OnClientProgressChanged;
            }
        }

        /// <summary>
        /// Ask the SafeErase Service to stop executing the request with the given request id. The request executes in
        /// the service process so it's as important to explicitly cancel it when the client
        /// wanted to cancel the request. Cancellation takes place on a separate connection
        /// to the service as the connection used to submit the request may still be owned
        /// by the (long running) request itself.
        /// </summary>
        /// <param name="requestId">The request to cancel</param>
        /// <returns>True if the service handled the cancellation request, false otherwise</returns>
        public async Task<bool> CancelRequestAsync(string requestId)
        {
            try
            {
                using var cancelClient = _clientFactory();
                await cancelClient.ConnectAsync(CancelConnectTimeoutMs, CancellationToken.None).ConfigureAwait(false);

                var response = await cancelClient.SendRequestAsync(
                    "Cancel",
                    AgentProtocol.CreateCancelPayload(requestId),
                    CancellationToken.None).ConfigureAwait(false);

                bool running = response.Payload != null
                               && response.Payload.TryGetValue("running", out var isRunning)
                               && GetBooleanFromPayload(isRunning);

                Shared.Lib.Base.Logging.Internals.Log?.Info($"Cancel of agent request {requestId}: success={response.Success}, running={running}");
                return response.Success;
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Warning($"Cancel of agent request {requestId} failed: {ex.Message}");
                return false;
            }
        }

        #region Helper Methods

        private static T? GetFromPayload<T>(object? value)
        {
            if (value is null) return default(T?);

            JToken? token = value as JToken;
            if (token is not null) return token.Value<T>();

            return (T)Convert.ChangeType(value, typeof(T));
        }

        private static int GetInt32FromPayload(object? value) => 
            GetFromPayload<int>(value);

        private static uint GetUInt32FromPayload(object? value) => 
            GetFromPayload<uint>(value);

        private static bool GetBooleanFromPayload(object? value) => 
            GetFromPayload<bool>(value);

        private static string[] GetStringArrayFromPayload(object? value)
        {
            if (value is null) return [];
            if (value is JArray array) return array.Values<string>()?.ToArray() ?? [];
            return [];
        }

        #endregion

        /// <summary>
        /// Writes to the Agent log-file.
        /// </summary>
        /// <param name="logEntry">The log-entry.</param>
        /// <returns>True if the Agent accepted the entry, false otherwise</returns>
        public bool WriteToLog(string logEntry)
        {
            try
            {
                var payload = new Dictionary<string, object> { ["logEntry"] = logEntry };
                return _client.SendRequestAsync("WriteToLog", payload, CancellationToken.None).Result.Success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes all matching files in a webcache directory (used by IE/Firefox cleanup).
        /// </summary>
        public int DelFromWebcacheV01(string path, string toDelete)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["path"] = path,
                    ["toDelete"] = toDelete
                };
                var response = _client.SendRequestAsync("DelFromWebcacheV01", payload, CancellationToken.None).Result;
                return AgentProtocol.GetWebCacheResult(response);
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Whois-Is-Locking
        /// </summary>
        /// <param name="path">The file and path.</param>
        /// <returns>A list of processes that lock the file</returns>
        public List<string> WhoIsLocking(string path)
        {
            try
            {
                var payload = new Dictionary<string, object> { ["path"] = path };
                var response = _client.SendRequestAsync("WhoIsLocking", payload, CancellationToken.None).Result;
                return AgentProtocol.GetLockingProcesses(response);
            }
            catch
            {
                return [];
            }
        }

        /// <summary>
        /// Checks Agent
        /// </summary>
        /// <returns>True if the Agent is running ok, false otherwise.</returns>
        public bool Ping()
        {
            try
            {
                var response = _client.SendRequestAsync("Ping", null, CancellationToken.None).Result;
                return response.Success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the version of the running Agent - used to detect a client and
        /// agent installation that should actually be a single one.
        /// </summary>
        /// <returns>The version of the running Agent or null if the Agent could not be reached</returns>
        public AgentVersionInfo? GetAgentVersion()
        {
            try
            {
                var response = _client.SendRequestAsync(AgentProtocol.GetVersionMessageType, null, CancellationToken.None).Result;
                var versionInfo = AgentProtocol.ParseVersionResponse(response);

                if (!versionInfo.IsCompatible)
                {
                    Shared.Lib.Base.Logging.Internals.Log?.Warning(
                        $"Agent protocol version {versionInfo.ProtocolVersion} (agent {versionInfo.AgentVersion ?? "unknown"}) " +
                        $"does not match client protocol version {SafeEraseAgentClient.ProtocolVersion}. " +
                        $"Agent response: {response.ErrorMessage}");
                }

                return versionInfo;
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Warning($"GetAgentVersion failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Queries whether the Agent considers the native EAL library ready for use.
        /// </summary>
        /// <returns>True if the native library is initialized, false otherwise.</returns>
        public bool IsEalReady()
        {
            try
            {
                var response = _client.SendRequestAsync("IsEalReady", null, CancellationToken.None).Result;
                if (response.Success && response.Payload != null && response.Payload.TryGetValue("ready", out var ready))
                {
                    return GetBooleanFromPayload(ready);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Notifies the Agent that drives were added or removed after its discovery.
        /// </summary>
        public void RefreshDrives()
        {
            try
            {
                _ = _client.SendRequestAsync("RefreshDrives", null, CancellationToken.None).Result;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the Agent log-file to the given folder.
        /// </summary>
        /// <param name="folder">The folder that shall contain the Agent log-file.</param>
        /// <returns>The full name of the new Agent log-file or null if the log-file could not be moved</returns>
        public string? SetLogFolder(string folder)
        {
            try
            {
                var response = _client.SendRequestAsync("SetLogFolder", AgentProtocol.CreateSetLogFolderPayload(folder), CancellationToken.None).Result;
                if (response.Success && response.Payload != null && response.Payload.TryGetValue("logFile", out var logFile))
                {
                    return logFile is JToken logFileToken ? logFileToken.Value<string>() : logFile?.ToString();
                }
                Shared.Lib.Base.Logging.Internals.Log?.Warning("SetLogFolder failed: " + response.ErrorMessage);
                return null;
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Warning("SetLogFolder failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Asks the Agent service to check the Reset-for-Sale state of this computer.
        /// </summary>
        public ResetForSaleCheck? CheckResetForSale(ResetForSaleRequest request) =>
            SendResetForSale("CheckResetForSale", AgentProtocol.CreateResetForSalePayload(request));

        /// <summary>
        /// Asks the Agent service to prepare a Reset-for-Sale of this computer.
        /// </summary>
        public ResetForSaleCheck? PrepareResetForSale(ResetForSaleRequest request) =>
            SendResetForSale("PrepareResetForSale", AgentProtocol.CreateResetForSalePayload(request));

        /// <summary>
        /// Cancels a pending Reset-for-Sale on the Agent service.
        /// </summary>
        public bool CancelResetForSale()
        {
            try
            {
                return _client.SendRequestAsync("CancelResetForSale", null, CancellationToken.None).Result.Success;
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Warning("CancelResetForSale failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Asks the Agent service to start the Reset-for-Sale for an erasure job.
        /// </summary>
        /// <returns>Null if the service started it, otherwise the reason why not.</returns>
        public string? StartResetForSale(string jobId)
        {
            try
            {
                var response = _client.SendRequestAsync("StartResetForSale", AgentProtocol.CreateStartResetForSalePayload(jobId), CancellationToken.None).Result;
                return response.Success ? null : (response.ErrorMessage ?? "Not started");
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Warning("StartResetForSale failed: " + ex.Message);
                return ex.Message;
            }
        }

        private ResetForSaleCheck? SendResetForSale(string messageType, Dictionary<string, object> payload)
        {
            try
            {
                var response = _client.SendRequestAsync(messageType, payload, CancellationToken.None).Result;
                var check = AgentProtocol.GetResetForSaleCheck(response);
                if (check == null)
                {
                    Shared.Lib.Base.Logging.Internals.Log?.Warning(messageType + " failed: " + response.ErrorMessage);
                }
                return check;
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Warning(messageType + " failed: " + ex.Message);
                return null;
            }
        }

        #region Erasure records

        /// <summary>
        /// Starts a machine-wide erasure record.
        /// </summary>
        /// <returns>The id of the record or null if it could not be started</returns>
        public Guid? BeginErasureRecord(ErasureRecordStart start)
        {
            try
            {
                var response = _client.SendRequestAsync("BeginErasureRecord",
                    AgentProtocol.CreateBeginErasureRecordPayload(start), CancellationToken.None).Result;
                if (response.Success)
                {
                    var id = AgentProtocol.GetErasureRecordId(response.Payload);
                    if (id.HasValue) return id.Value;
                }
                Internals.Log?.Warning("BeginErasureRecord failed: " + response.ErrorMessage);
                return null;
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("BeginErasureRecord failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Finishes an erasure record.
        /// </summary>
        /// <returns>The result of the record or null if the agent could not be reached</returns>
        public ErasureRecordResult? CompleteErasureRecord(Guid recordId, ErasureRecordEnd end)
        {
            try
            {
                var response = SendRequestAsync("CompleteErasureRecord",
                    AgentProtocol.CreateCompleteErasureRecordPayload(recordId, end), Guid.NewGuid().ToString(), CancellationToken.None).GetAwaiter().GetResult();
                var result = AgentProtocol.GetErasureRecordResult(response);
                if (result == null) Internals.Log?.Warning($"CompleteErasureRecord {recordId} failed: {response.ErrorMessage}");
                return result;
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning($"CompleteErasureRecord {recordId} failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Signing status of the erasure records of a computer - Erasure Record management.
        /// </summary>
        public RecordSigningStatus? GetErasureRecordSigning()
        {
            try
            {
                var response = _client.SendRequestAsync("GetErasureRecordSigning", null, CancellationToken.None).Result;
                return response.Success ? AgentProtocol.GetErasureRecordSigningStatus(response) : null;
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("GetErasureRecordSigning failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The chain of the erasure records of a computer - Erasure Record management.
        /// </summary>
        public ErasureRecordChainReport? GetErasureRecordChain()
        {
            try
            {
                var response = SendRequestAsync("GetErasureRecordChain", null, Guid.NewGuid().ToString(), CancellationToken.None).GetAwaiter().GetResult();
                return AgentProtocol.GetErasureRecordChain(response);
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("GetErasureRecordChain failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Removes an Erasure Record from the store of a computer - Erasure Record management.
        /// </summary>
        /// <returns>Null if the record was removed, otherwise the reason why not.</returns>
        public string? DeleteErasureRecord(Guid recordId)
        {
            try
            {
                var payload = new Dictionary<string, object> { ["recordId"] = recordId.ToString("D") };
                var response = SendRequestAsync("DeleteErasureRecord", payload, Guid.NewGuid().ToString(), CancellationToken.None).GetAwaiter().GetResult();
                return response.Success ? null : (response.ErrorMessage ?? "Refused by the Agent service.");
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Switches the timestamping of the records of a computer on or off and selects the time stamp authority - Erasure Record management.
        /// </summary>
        /// <returns>Null on success, otherwise the reason why not.</returns>
        public string? SetErasureRecordTimestamping(bool enabled, string url)
        {
            try
            {
                var response = _client.SendRequestAsync("SetErasureRecordTimestamping", AgentProtocol.CreateSetTimestampingPayload(enabled, url), CancellationToken.None).Result;
                return response.Success ? null : (response.ErrorMessage ?? "Refused by the Agent service.");
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Asks the agent to time-stamp the pending records - Erasure Record management.
        /// </summary>
        /// <returns>The number of records stamped, or -1 if the agent could not be reached.</returns>
        public int StampPendingErasureRecords()
        {
            try
            {
                var response = SendRequestAsync("StampPendingErasureRecords", null, Guid.NewGuid().ToString(), CancellationToken.None, false).GetAwaiter().GetResult();
                if (response.Success && response.Payload != null && response.Payload.TryGetValue("stamped", out var stamped))
                {
                    return stamped is JToken token ? token.Value<int>() : Convert.ToInt32(stamped, System.Globalization.CultureInfo.InvariantCulture);
                }
                return -1;
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("StampPendingErasureRecords failed: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Selects the signing certificate - empty removes the selection - Erasure Record management.
        /// </summary>
        public RecordSigningStatus? SetErasureRecordSigningCertificate(string thumbprint, out string? error)
        {
            try
            {
                var payload = new Dictionary<string, object> { ["thumbprint"] = thumbprint ?? string.Empty };
                var response = _client.SendRequestAsync("SetErasureRecordSigningCertificate", payload, CancellationToken.None).Result;
                error = response.Success ? null : (response.ErrorMessage ?? "Refused by the Agent service.");
                return AgentProtocol.GetErasureRecordSigningStatus(response);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Gets the drive count.
        /// </summary>
        /// <returns></returns>
        public uint GetDriveCount()
        {
            try
            {
                var response = _client.SendRequestAsync("GetDriveCount", null, CancellationToken.None).Result;
                if (response.Success && response.Payload != null && response.Payload.TryGetValue("count", out var count))
                {
                    return GetUInt32FromPayload(count);
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets drive regions count.
        /// </summary>
        /// <param name="diskId">The disk identifier.</param>
        /// <returns></returns>
        public uint GetDriveRegionsCount(uint diskId)
        {
            try
            {
                var payload = new Dictionary<string, object> { ["diskId"] = diskId };
                var response = _client.SendRequestAsync("GetDriveRegionsCount", payload, CancellationToken.None).Result;
                if (response.Success && response.Payload != null && response.Payload.TryGetValue("count", out var count))
                {
                    return GetUInt32FromPayload(count);
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets drive property.
        /// </summary>
        /// <param name="driveNumber">The drive number.</param>
        /// <returns></returns>
        public DriveProperty GetDriveProperty(uint driveNumber)
        {
            try
            {
                var payload = new Dictionary<string, object> { ["driveNumber"] = driveNumber };
                var response = _client.SendRequestAsync("GetDriveProperty", payload, CancellationToken.None).Result;
                if (response.Success && response.Payload != null && response.Payload.TryGetValue("property", out var prop))
                {
                    return Helper.GetObjectFromPayload<DriveProperty>(prop) ?? new DriveProperty();
                }
                return new DriveProperty();
            }
            catch
            {
                return new DriveProperty();
            }
        }

        /// <summary>
        /// Gets region property.
        /// </summary>
        /// <param name="diskId">The disk identifier.</param>
        /// <param name="regionNumber">The region number.</param>
        /// <returns></returns>
        public RegionProperty GetRegionProperty(uint diskId, uint regionNumber)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["diskId"] = diskId,
                    ["regionNumber"] = regionNumber
                };
                var response = _client.SendRequestAsync("GetRegionProperty", payload, CancellationToken.None).Result;
                if (response.Success && response.Payload != null && response.Payload.TryGetValue("property", out var prop))
                {
                    return Helper.GetObjectFromPayload<RegionProperty>(prop) ?? new RegionProperty();
                }
                return new RegionProperty();
            }
            catch
            {
                return new RegionProperty();
            }
        }

        /// <summary>
        /// Gets info for all drives to be erased
        /// </summary>
        /// <returns></returns>
        public DriveProperty[] GetAllDriveProperties()
        {
            try
            {
                var response = _client.SendRequestAsync("GetAllDriveProperties", null, CancellationToken.None).Result;
                if (response.Success && response.Payload != null && response.Payload.TryGetValue("properties", out var props))
                {
                    return Helper.GetObjectFromPayload<DriveProperty[]>(props) ?? [];
                }
                return [];
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Warning("GetAllDriveProperties failed: " + ex.Message);
                return [];
            }
        }

        /// <summary>
        /// Enumerates the recycle bins of the selected system drives.
        /// </summary>
        /// <param name="szUserSid">The SID of the current user</param>
        /// <param name="bgetRecycleBinFolderPerDrive">If set to <c>true</c> the recycle bin folder is fetched per drive.</param>
        /// <param name="files">The recycle bin folders that were found</param>
        /// <returns>The number of recycle bin folders that were found</returns>
        public int EnumerateTrashFiles(string szUserSid, bool bgetRecycleBinFolderPerDrive, out string[] files)
        {
            files = [];
            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["userSid"] = szUserSid,
                    ["getRecycleBinFolderPerDrive"] = bgetRecycleBinFolderPerDrive
                };
                var response = _client.SendRequestAsync("EnumerateTrashFiles", payload, CancellationToken.None).Result;
                if (response.Success && response.Payload != null && response.Payload.TryGetValue("count", out var count))
                {
                    response.Payload.TryGetValue("files", out var filesValue);
                    files = [.. GetStringArrayFromPayload(filesValue).OfType<string>()];
                    return GetInt32FromPayload(count);
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Sends an erasure request to the agent.
        /// </summary>
        /// <param name="messageType">The type of the message.</param>
        /// <param name="payload">The payload.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <returns></returns>
        private bool SendEraseRequest(string messageType, Dictionary<string, object>? payload, string? requestId, bool inactivityTimeout = true)
        {
            var response = SendRequestAsync(messageType, payload, requestId ?? Guid.NewGuid().ToString(), CancellationToken.None, inactivityTimeout)
                .GetAwaiter().GetResult();
            return response.Success;
        }

        /// <summary>
        /// Processes the trash.
        /// </summary>
        /// <param name="szUserSid">The usersid.</param>
        /// <param name="sem">The eraseMethod.</param>
        /// <param name="bAnalyzeOnly">if set to <c>true</c> [analyze only].</param>
        /// <param name="requestId">Unique ID of the request - used to cancel long running request</param>
        /// <param name="record">The erasure record this erasure belongs to</param>
        /// <returns>true if successful</returns>
        public bool ProcessTrash(string szUserSid, EraseMethod sem, bool bAnalyzeOnly, string? requestId = null, ErasureRecordReference? record = null)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["userSid"] = szUserSid,
                    ["method"] = (int)sem,
                    ["analyzeOnly"] = bAnalyzeOnly
                };
                AgentProtocol.AddErasureRecordReference(payload, record);
                return SendEraseRequest("ProcessTrash", payload, requestId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Erases the freespace.
        /// </summary>
        /// <param name="diskId">The disc identifier.</param>
        /// <param name="regionNumber">The region number.</param>
        /// <param name="analyzeOnly">if set to <c>true</c> [analyze only].</param>
        /// <param name="doClusterTips">if set to <c>true</c> do cluster tips.</param>
        /// <param name="doFsRecords">if set to <c>true</c> do FS records.</param>
        /// <param name="doFreeSpace">if set to <c>true</c> do free space.</param>
        /// <param name="sem">The erase method.</param>
        /// <param name="requestId">Unique ID of the request - used to cancel long running request</param>
        /// <param name="record">The erasure record this erasure belongs to</param>
        /// <param name="identity">Drive identity captured when the erasure was requested</param>
        /// <returns></returns>
        public bool EraseFreespace(uint diskId, uint regionNumber, bool analyzeOnly, bool doClusterTips, bool doFsRecords, bool doFreeSpace, EraseMethod sem, string? requestId = null, ErasureRecordReference? record = null, EraseTargetIdentity? identity = null)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["diskId"] = diskId,
                    ["regionNumber"] = regionNumber,
                    ["analyzeOnly"] = analyzeOnly,
                    ["doClusterTips"] = doClusterTips,
                    ["doFsRecords"] = doFsRecords,
                    ["doFreeSpace"] = doFreeSpace,
                    ["method"] = (int)sem
                };
                AgentProtocol.AddTargetIdentity(payload, identity);
                AgentProtocol.AddErasureRecordReference(payload, record);
                return SendEraseRequest("EraseFreespace", payload, requestId);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "EraseFreespace request to agent failed (disk {0}, region {1})", diskId, regionNumber);
                return false;
            }
        }

        /// <summary>
        /// Runs the list.
        /// </summary>
        /// <param name="paths">The paths.</param>
        /// <param name="sem">The erase method.</param>
        /// <param name="bAnalyzeOnly">if set to <c>true</c> [analyze only].</param>
        /// <param name="followLinks">if set to <c>true</c> [follow links].</param>
        /// <param name="requestId">Unique ID of the request - used to cancel long running request</param>
        /// <param name="record">The erasure record this erasure belongs to</param>
        /// <returns></returns>
        public bool RunList(string[] paths, EraseMethod sem, bool bAnalyzeOnly, bool followLinks = false, string? requestId = null, ErasureRecordReference? record = null)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["files"] = paths,
                    ["method"] = (int)sem,
                    ["analyzeOnly"] = bAnalyzeOnly,
                    ["followLinks"] = followLinks
                };
                AgentProtocol.AddErasureRecordReference(payload, record);
                return SendEraseRequest("RunList", payload, requestId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves the files of the list to the target.
        /// </summary>
        /// <param name="szList">The szList.</param>
        /// <param name="szTarget">The szTarget.</param>
        /// <param name="sem">The eraseMethod.</param>
        /// <param name="requestId">Unique ID of the request - used to cancel long running request</param>
        /// <param name="record">The erasure record this erasure belongs to</param>
        /// <returns></returns>
        public bool MoveFiles(string[] szList, string szTarget, EraseMethod sem, string? requestId = null, ErasureRecordReference? record = null)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["list"] = szList,
                    ["target"] = szTarget,
                    ["method"] = (int)sem
                };
                AgentProtocol.AddErasureRecordReference(payload, record);
                return SendEraseRequest("MoveFiles", payload, requestId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Erases the region.
        /// </summary>
        /// <param name="dwDriveId">The drive identifier.</param>
        /// <param name="dwRegionNumber">The region number.</param>
        /// <param name="sem">The eraseMethod.</param>
        /// <param name="bAnalyzeOnly">if set to <c>true</c> [analyze only].</param>
        /// <param name="requestId">Unique ID of the request - used to cancel long running request</param>
        /// <param name="identity">Drive identity captured when the erasure was requested</param>
        /// <param name="record">The erasure record this erasure belongs to</param>
        /// <returns></returns>
        public bool EraseRegion(uint dwDriveId, uint dwRegionNumber, EraseMethod sem, bool bAnalyzeOnly, string? requestId = null, EraseTargetIdentity? identity = null, ErasureRecordReference? record = null)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["driveId"] = dwDriveId,
                    ["regionNumber"] = dwRegionNumber,
                    ["method"] = (int)sem,
                    ["analyzeOnly"] = bAnalyzeOnly
                };
                AgentProtocol.AddTargetIdentity(payload, identity);
                AgentProtocol.AddErasureRecordReference(payload, record);
                return SendEraseRequest("EraseRegion", payload, requestId, false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Erases the disk.
        /// </summary>
        /// <param name="dwDriveId">The drive identifier.</param>
        /// <param name="sem">The eraseMethod.</param>
        /// <param name="analyzeOnly">if set to <c>true</c> [analyze only].</param>
        /// <param name="requestId">Unique ID of the request - used to cancel long running request</param>
        /// <param name="identity">Drive identity captured when the erasure was requested</param>
        /// <param name="record">The erasure record this erasure belongs to</param>
        /// <param name="formatAfterErase">Format the drive after it is overwritten</param>
        /// <returns></returns>
        public bool EraseDisk(uint dwDriveId, EraseMethod sem, bool analyzeOnly, string? requestId = null, EraseTargetIdentity? identity = null, ErasureRecordReference? record = null, bool formatAfterErase = false)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    ["driveId"] = dwDriveId,
                    ["method"] = (int)sem,
                    ["analyzeOnly"] = analyzeOnly
                };
                AgentProtocol.AddTargetIdentity(payload, identity);
                AgentProtocol.AddErasureRecordReference(payload, record);
                AgentProtocol.AddFormatAfterErase(payload, formatAfterErase);
                return SendEraseRequest("EraseDisk", payload, requestId, false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets estimated duration per gigabyte.
        /// </summary>
        /// <param name="tempfile">The temp-file</param>
        /// <returns>Milliseconds needed for one gigabyte, or -1 if the operation fails.</returns>
        public long GetMillisecondsForGigabyteDeletion(string tempfile)
        {
            try
            {
                var payload = new Dictionary<string, object> { ["tempfile"] = tempfile };
                var response = _client.SendRequestAsync("GetMillisecondsForGigabyteDeletion", payload, CancellationToken.None).Result;
                return AgentProtocol.GetMillisecondsPerGigabyte(response);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Gets maximum the actions possible.
        /// </summary>
        /// <returns></returns>
        public int GetMaxActionsPossible()
        {
            try
            {
                var response = _client.SendRequestAsync("GetMaxActionsPossible", null, CancellationToken.None).Result;
                if (response.Success && response.Payload != null && response.Payload.TryGetValue("maxActions", out var max))
                {
                    return GetInt32FromPayload(max);
                }
                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            _operationCts?.Cancel();
            _operationCts?.Dispose();
            _client.ProgressChanged -= OnClientProgressChanged;
            _client.Dispose();
            _disposed = true;
        }
    }

}

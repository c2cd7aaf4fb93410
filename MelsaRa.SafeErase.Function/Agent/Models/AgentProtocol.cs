using Newtonsoft.Json.Linq;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.ResetForSale;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MelsaRa.SafeErase.Function.Agent.Models
{
    /// <summary>
    /// Version of the SafeErase admin agent wire protocol, and the keys used by the payloads of
    /// the <c>GetVersion</c> and <c>Cancel</c> messages.
    /// </summary>
    /// <remarks>
    /// The protocol has no version negotiation: an agent speaking another version than its peer
    /// will not understand requests and would fail with cryptic payload errors. Every request
    /// therefore carries the protocol version of the client, and an agent that detects a version
    /// other than its own answers with an ordinary <c>Error</c> response.
    /// The version must be incremented with every change of a message type or payload.
    /// </remarks>
    public static class AgentProtocol
    {
        /// <summary>
        /// Current version of the agent protocol.
        /// </summary>
        public const int Version = 20;

        /// <summary>
        /// Name of the agent's named pipe, for the service and its clients.
        /// </summary>
        public const string PipeName = "MelsaRa.SafeErase.Agent";

        /// <summary>
        /// MessageType of the progress messages that precede the final response of a request;
        /// the <see cref="ProgressUpdate"/> travels in the payload under <see cref="ProgressKey"/>.
        /// </summary>
        public const string ProgressMessageType = "Progress";

        public const string ProgressKey = "progress";

        /// <summary>
        /// Payload key of the format-after-erase flag, see <see cref="AddFormatAfterErase"/>.
        /// </summary>
        public const string FormatAfterEraseKey = "formatAfterErase";

        public const string SetErasureRecordTimestampingMessageType = "SetErasureRecordTimestamping";

        public const string StampPendingErasureRecordsMessageType = "StampPendingErasureRecords";

        public const string ErasureRecordTimestampErrorKey = "recordTimestampError";

        public const string TimestampEnabledKey = "enabled";

        public const string TimestampUrlKey = "url";

        public const string StampedCountKey = "stamped";

        public const string GetErasureRecordChainMessageType = "GetErasureRecordChain";

        public const string DeleteErasureRecordMessageType = "DeleteErasureRecord";

        public const string ErasureRecordChainKey = "chain";

        public const string ErasureRecordDeletionNoteKey = "deletionNote";

        public const string GetErasureRecordSigningMessageType = "GetErasureRecordSigning";

        public const string SetErasureRecordSigningCertificateMessageType = "SetErasureRecordSigningCertificate";

        public const string ErasureRecordSigningStatusKey = "signingStatus";

        public const string ErasureRecordSigningCertificateKey = "thumbprint";

        public const string ErasureRecordSigningErrorKey = "recordSigningError";

        public const string BeginErasureRecordMessageType = "BeginErasureRecord";

        public const string CompleteErasureRecordMessageType = "CompleteErasureRecord";

        public const string ErasureRecordStartKey = "recordStart";

        public const string ErasureRecordEndKey = "recordEnd";

        public const string ErasureRecordIdKey = "recordId";

        public const string ErasureRecordTaskKey = "recordTask";

        public const string ErasureRecordContentKey = "recordContent";

        public const string ErasureRecordExtensionKey = "recordExtension";

        public const string ErasureRecordStorePathKey = "recordStorePath";

        public const string ErasureRecordStoreErrorKey = "recordStoreError";

        public const string DiskSerialNumberKey = "diskSerialNumber";

        public const string DiskSizeKey = "diskSize";

        public const string PartitionOffsetKey = "partitionOffset";

        public const string PartitionSizeKey = "partitionSize";

        public const string DiskUniqueIdKey = "diskUniqueId";

        public const string DiskLayoutIdKey = "diskLayoutId";

        /// <summary>
        /// ProtocolVersion of responses originating in an agent without this constant
        /// (protocol version 2 and older).
        /// </summary>
        public const int UnknownVersion = 0;

        public const string GetVersionMessageType = "GetVersion";

        /// <summary>
        /// ErrorCode of responses refusing a request with a mismatching ProtocolVersion.
        /// </summary>
        public const string VersionMismatchErrorCode = "ProtocolVersionMismatch";

        public const string ProtocolVersionKey = "protocolVersion";

        public const string AgentVersionKey = "agentVersion";

        public const string CancelMessageType = "Cancel";

        public const string CancelRequestIdKey = "requestId";

        public const string CancelRunningKey = "running";

        /// <summary>
        /// ErrorCode of a run aborted by a Cancel request.
        /// </summary>
        public const string CancelledErrorCode = "Cancelled";

        public const string SetLogFolderMessageType = "SetLogFolder";

        public const string LogFolderKey = "folder";

        public const string LogFileKey = "logFile";

        public const string CheckResetForSaleMessageType = "CheckResetForSale";

        public const string PrepareResetForSaleMessageType = "PrepareResetForSale";

        public const string CancelResetForSaleMessageType = "CancelResetForSale";

        public const string StartResetForSaleMessageType = "StartResetForSale";

        public const string ResetForSaleRequestKey = "resetForSaleRequest";

        public const string ResetForSaleCheckKey = "resetForSaleCheck";

        public const string ResetForSaleJobIdKey = "jobId";

        public const string DelFromWebcacheV01MessageType = "DelFromWebcacheV01";

        public const string WebCacheResultKey = "result";

        public const string WhoIsLockingMessageType = "WhoIsLocking";

        public const string LockingProcessesKey = "processes";

        public const string GetMillisecondsForGigabyteDeletionMessageType = "GetMillisecondsForGigabyteDeletion";

        public const string MillisecondsPerGigabyteKey = "milliseconds";

        /// <summary>
        /// Adds the format-after-erase flag to a mapping payload.
        /// </summary>
        /// <param name="payload">The payload being built.</param>
        /// <param name="formatAfterErase">True if the drive shall be formatted after erasure.</param>
        public static void AddFormatAfterErase(Dictionary<string, object> payload, bool formatAfterErase)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            if (formatAfterErase)
            {
                payload[AgentProtocol.FormatAfterEraseKey] = true;
            }
        }

        /// <summary>
        /// Reads the format-after-erase flag of a mapping payload. Missing
        /// flag reads false for old clients / old agents compatibility.
        /// </summary>
        /// <param name="payload">The payload of a request or response message.</param>
        /// <returns>True if the drive shall be formatted after erasure.</returns>
        public static bool GetFormatAfterErase(IDictionary<string, object>? payload)
        {
            if (payload == null || !payload.TryGetValue(AgentProtocol.FormatAfterEraseKey, out var raw) || raw == null)
            {
                return false;
            }

            try
            {
                if (raw is JToken token) return token.Type == JTokenType.Boolean ? token.Value<bool>() : bool.TryParse(token.ToString(), out var parsedToken) && parsedToken;
                return raw is bool value ? value : bool.TryParse(raw.ToString(), out var parsed) && parsed;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Payload of <see cref="SetErasureRecordTimestampingMessageType"/> requests.
        /// </summary>
        /// <param name="enabled">True for sending every written record to a timestamp service.</param>
        /// <param name="url">The timestamp service address, empty or null for the default.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateSetTimestampingPayload(bool enabled, string? url)
        {
            return new Dictionary<string, object>
            {
                [AgentProtocol.TimestampEnabledKey] = enabled,
                [AgentProtocol.TimestampUrlKey] = url ?? string.Empty
            };
        }

        /// <summary>
        /// Reads the timestamping settings of a <see cref="SetErasureRecordTimestampingMessageType"/> request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>Tuple of the send flag and the service address.</returns>
        public static (bool Enabled, string? Url) GetTimestamping(AgentRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            bool enabled = false;
            if (request.Payload != null
                && request.Payload.TryGetValue(AgentProtocol.TimestampEnabledKey, out var raw))
            {
                if (raw is JToken token)
                {
                    enabled = token.Type == JTokenType.Boolean && token.Value<bool>();
                }
                else
                {
                    enabled = raw is bool value && value;
                }
            }

            string? url = AgentProtocol.GetString(request.Payload, AgentProtocol.TimestampUrlKey);
            return (enabled, string.IsNullOrWhiteSpace(url) ? null : url);
        }

        /// <summary>
        /// Payload of <see cref="GetErasureRecordChainMessageType"/> responses.
        /// </summary>
        /// <param name="chain">The erasure record chain report of the erasure record directory.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateErasureRecordChainPayload(ErasureRecordChainReport chain)
        {
            if (chain == null) throw new ArgumentNullException(nameof(chain));

            return new Dictionary<string, object>
            {
                [AgentProtocol.ErasureRecordChainKey] = chain.ToJson()
            };
        }

        /// <summary>
        /// Reads the erasure record chain report of a <see cref="GetErasureRecordChainMessageType"/> response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>The report, or null if the response is in error or does not contain a valid one.</returns>
        public static ErasureRecordChainReport? GetErasureRecordChain(AgentResponse response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));

            if (!response.Success)
            {
                return null;
            }

            return ErasureRecordChainReport.FromJson(AgentProtocol.GetString(response.Payload, AgentProtocol.ErasureRecordChainKey));
        }

        /// <summary>
        /// Payload of <see cref="GetErasureRecordSigningMessageType"/> responses.
        /// </summary>
        /// <param name="status">The erasure record signing status of the agent.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateErasureRecordSigningPayload(RecordSigningStatus status)
        {
            if (status == null) throw new ArgumentNullException(nameof(status));

            return new Dictionary<string, object>
            {
                [AgentProtocol.ErasureRecordSigningStatusKey] = status.ToJson()
            };
        }

        /// <summary>
        /// Reads the erasure record signing status of a <see cref="GetErasureRecordSigningMessageType"/> response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>The status read from the payload.</returns>
        public static RecordSigningStatus? GetErasureRecordSigningStatus(AgentResponse response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));

            return RecordSigningStatus.FromJson(AgentProtocol.GetString(response.Payload, AgentProtocol.ErasureRecordSigningStatusKey));
        }

        /// <summary>
        /// Reads the certificate thumbprint of a <see cref="SetErasureRecordSigningCertificateMessageType"/> request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The thumbprint, empty if the signing shall be deactivated.</returns>
        public static string GetErasureRecordSigningCertificate(AgentRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            return AgentProtocol.GetString(request.Payload, AgentProtocol.ErasureRecordSigningCertificateKey) ?? string.Empty;
        }

        /// <summary>
        /// Payload of the <see cref="BeginErasureRecordMessageType"/> requests.
        /// </summary>
        /// <param name="start">Values of the erasure record to start.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateBeginErasureRecordPayload(ErasureRecordStart start)
        {
            if (start == null)
            {
                throw new ArgumentNullException(nameof(start));
            }

            return new Dictionary<string, object>
            {
                [AgentProtocol.ErasureRecordStartKey] = start.ToJson()
            };
        }

        /// <summary>
        /// Reads the erasure record start of a <see cref="BeginErasureRecordMessageType"/> request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The start, or null if the request does not contain a valid one.</returns>
        public static ErasureRecordStart? GetErasureRecordStart(AgentRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            string? json = AgentProtocol.GetString(request.Payload, AgentProtocol.ErasureRecordStartKey);
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                return ErasureRecordStart.FromJson(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Payload of the <see cref="CompleteErasureRecordMessageType"/> requests.
        /// </summary>
        /// <param name="recordId">Id of the erasure record to complete.</param>
        /// <param name="end">Values of the completed erasure record.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateCompleteErasureRecordPayload(Guid recordId, ErasureRecordEnd end)
        {
            if (end == null)
            {
                throw new ArgumentNullException(nameof(end));
            }

            return new Dictionary<string, object>
            {
                [AgentProtocol.ErasureRecordIdKey] = recordId.ToString("D"),
                [AgentProtocol.ErasureRecordEndKey] = end.ToJson()
            };
        }

        /// <summary>
        /// Reads the erasure record end of a <see cref="CompleteErasureRecordMessageType"/> request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The end, or null if the request does not contain a valid one.</returns>
        public static ErasureRecordEnd? GetErasureRecordEnd(AgentRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            string? json = AgentProtocol.GetString(request.Payload, AgentProtocol.ErasureRecordEndKey);
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                return ErasureRecordEnd.FromJson(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the erasure record id of a request or response.
        /// </summary>
        /// <param name="payload">The payload of a request or response message.</param>
        /// <returns>The id, or null if the payload does not contain a valid one.</returns>
        public static Guid? GetErasureRecordId(IDictionary<string, object>? payload)
        {
            string? raw = AgentProtocol.GetString(payload, AgentProtocol.ErasureRecordIdKey);
            return Guid.TryParseExact(raw, "D", out Guid recordId) ? recordId : null;
        }

        /// <summary>
        /// Writes the erasure record id and task of a record reference into a payload.
        /// </summary>
        /// <param name="payload">The payload being built.</param>
        /// <param name="record">The erasure record reference, null to add nothing.</param>
        public static void AddErasureRecordReference(Dictionary<string, object> payload, ErasureRecordReference? record)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            if (record == null)
            {
                return;
            }
            payload[AgentProtocol.ErasureRecordIdKey] = record.RecordId.ToString("D");
            if (!string.IsNullOrEmpty(record.Task))
            {
                payload[AgentProtocol.ErasureRecordTaskKey] = record.Task;
            }
        }

        /// <summary>
        /// Reads the erasure record reference of a payload.
        /// </summary>
        /// <param name="payload">The payload of a request message.</param>
        /// <returns>The reference, or null if the payload does not contain a valid one.</returns>
        public static ErasureRecordReference? GetErasureRecordReference(IDictionary<string, object>? payload)
        {
            Guid? recordId = AgentProtocol.GetErasureRecordId(payload);
            string? task = AgentProtocol.GetString(payload, AgentProtocol.ErasureRecordTaskKey);
            return recordId == null ? null : new ErasureRecordReference(recordId.Value, task);
        }

        /// <summary>
        /// Payload carrying an erasure record computed by the agent.
        /// </summary>
        /// <param name="result">The erasure record computed by an agent method.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateErasureRecordResultPayload(ErasureRecordResult result)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));

            var payload = new Dictionary<string, object>
            {
                [AgentProtocol.ErasureRecordIdKey] = result.RecordId.ToString("D"),
                [AgentProtocol.ErasureRecordExtensionKey] = result.FileExtension,
                [AgentProtocol.ErasureRecordContentKey] = Convert.ToBase64String(result.Content)
            };

            // Null store paths, storage errors, timestamp errors and signing errors are omitted.
            if (result.StorePath != null)
            {
                payload[AgentProtocol.ErasureRecordStorePathKey] = result.StorePath;
            }
            if (result.StoreError != null)
            {
                payload[AgentProtocol.ErasureRecordStoreErrorKey] = result.StoreError;
            }

            if (result.TimestampError != null) payload[AgentProtocol.ErasureRecordTimestampErrorKey] = result.TimestampError;
            if (result.SigningError != null) payload[AgentProtocol.ErasureRecordSigningErrorKey] = result.SigningError;

            return payload;
        }

        /// <summary>
        /// Reads the erasure record of a <see cref="CreateErasureRecordResultPayload"/> response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>
        /// The erasure record, or null if the response is in error, or does not contain a
        /// valid erasure record; the validation protects the client and the server from an
        /// agent response carrying a forged extension or an unreadable content.
        /// </returns>
        public static ErasureRecordResult? GetErasureRecordResult(AgentResponse response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));

            if (!response.Success || AgentProtocol.GetErasureRecordId(response.Payload) is not Guid recordId)
            {
                return null;
            }

            string? extension = AgentProtocol.GetString(response.Payload, AgentProtocol.ErasureRecordExtensionKey);
            string? contentText = AgentProtocol.GetString(response.Payload, AgentProtocol.ErasureRecordContentKey);

            if (!ErasureRecordResult.IsKnownExtension(extension)
                || string.IsNullOrEmpty(contentText))
            {
                return null;
            }
            try
            {
                return new ErasureRecordResult(
                    recordId,
                    extension,
                    Convert.FromBase64String(contentText),
                    AgentProtocol.GetString(response.Payload, AgentProtocol.ErasureRecordStorePathKey),
                    AgentProtocol.GetString(response.Payload, AgentProtocol.ErasureRecordStoreErrorKey),
                    AgentProtocol.GetString(response.Payload, AgentProtocol.ErasureRecordSigningErrorKey),
                    AgentProtocol.GetString(response.Payload, AgentProtocol.ErasureRecordTimestampErrorKey));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a string value out of a payload, whether the value is a plain string of
        /// a local payload or a JToken of a deserialized payload.
        /// </summary>
        /// <param name="payload">The payload.</param>
        /// <param name="key">Key of the value.</param>
        /// <returns>The string value, or null if the key is missing, null or not a string.</returns>
        private static string? GetString(IDictionary<string, object>? payload, string key)
        {
            if (payload == null || !payload.TryGetValue(key, out var raw) || raw == null)
            {
                return null;
            }
            if (raw is not JToken token)
            {
                return raw as string;
            }
            return token.Type == JTokenType.String ? token.Value<string>() : null;
        }

        #region Identification of disks and partitions to erase


        /// <summary>
        /// Writes the identification of the erasable target, see <see cref="EraseTargetIdentity"/>.
        /// Does nothing with a null target.
        /// </summary>
        /// <remarks>
        /// Missing text values are written as empty strings, the payloads do not carry null values.
        /// </remarks>
        /// <param name="payload">The payload being built.</param>
        /// <param name="identity">The identification, null to add nothing.</param>
        public static void AddTargetIdentity(Dictionary<string, object> payload, EraseTargetIdentity? identity)
        {
            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }
            if (identity == null)
            {
                return;
            }

            payload[AgentProtocol.DiskSerialNumberKey] = identity.DiskSerialNumber ?? string.Empty;
            payload[AgentProtocol.DiskSizeKey] = identity.DiskSize;
            payload[AgentProtocol.PartitionOffsetKey] = identity.PartitionOffset;
            payload[AgentProtocol.PartitionSizeKey] = identity.PartitionSize;
            payload[AgentProtocol.DiskUniqueIdKey] = identity.DiskUniqueId ?? string.Empty;
            payload[AgentProtocol.DiskLayoutIdKey] = identity.DiskLayoutId ?? string.Empty;
        }

        /// <summary>
        /// Reads the identification of the erasable target, see <see cref="EraseTargetIdentity"/>.
        /// Returns null for payloads without the identification.
        /// </summary>
        /// <param name="payload">The payload of a request message.</param>
        /// <returns>The identification, or null if the payload does not contain one.</returns>
        public static EraseTargetIdentity? GetTargetIdentity(IDictionary<string, object>? payload)
        {
            if (payload == null || !payload.TryGetValue(AgentProtocol.DiskSizeKey, out _))
            {
                return null;
            }

            return new EraseTargetIdentity(
                AgentProtocol.GetText(payload, AgentProtocol.DiskSerialNumberKey),
                AgentProtocol.ToInt64(payload[AgentProtocol.DiskSizeKey]),
                payload.TryGetValue(AgentProtocol.PartitionOffsetKey, out var offset) ? AgentProtocol.ToInt64(offset) : -1L,
                payload.TryGetValue(AgentProtocol.PartitionSizeKey, out var size) ? AgentProtocol.ToInt64(size) : 0L,
                AgentProtocol.GetText(payload, AgentProtocol.DiskUniqueIdKey),
                AgentProtocol.GetText(payload, AgentProtocol.DiskLayoutIdKey));
        }

        /// <summary>
        /// Reads a text value out of a payload, whether the value is a plain string of a local
        /// payload or a JToken of a deserialized payload. Missing and empty values give null,
        /// the substitutes written by <see cref="AddTargetIdentity"/> read the same as unset.
        /// </summary>
        /// <param name="payload">The payload.</param>
        /// <param name="key">Key of the value.</param>
        /// <returns>The text, or null.</returns>
        private static string? GetText(IDictionary<string, object> payload, string key)
        {
            if (payload.TryGetValue(key, out var raw))
            {
                string? text = raw is JToken token ? token.Value<string>() : raw?.ToString();
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a number out of a payload, whether the value is a plain number of a local
        /// payload or a JToken of a deserialized payload.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The number, -1 for a null value.</returns>
        private static long ToInt64(object? value)
        {
            if (value == null)
            {
                return -1L;
            }
            return value is JToken token ? token.Value<long>() : Convert.ToInt64(value);
        }

        #endregion

        #region Reset for Sale

        /// <summary>
        /// Payload of the <see cref="PrepareResetForSaleMessageType"/> requests.
        /// </summary>
        /// <param name="request">The change recipe to prepare.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateResetForSalePayload(ResetForSaleRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            return new Dictionary<string, object>
            {
                [AgentProtocol.ResetForSaleRequestKey] = request.ToJson()
            };
        }

        /// <summary>
        /// Reads the Reset for Sale change recipe of a <see cref="PrepareResetForSaleMessageType"/> request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The change recipe, or null if the request does not contain a valid one.</returns>
        public static ResetForSaleRequest? GetResetForSaleRequest(AgentRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            try
            {
                return ResetForSaleRequest.FromJson(AgentProtocol.GetString(request.Payload, AgentProtocol.ResetForSaleRequestKey));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Payload of <see cref="CheckResetForSaleMessageType"/> responses.
        /// </summary>
        /// <param name="check">The verified facts of a Reset for Sale completion check.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateResetForSaleCheckPayload(ResetForSaleCheck check)
        {
            return new Dictionary<string, object>
            {
                [AgentProtocol.ResetForSaleCheckKey] = check.ToJson()
            };
        }

        /// <summary>
        /// Reads the verified facts of a Reset for Sale completion check.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>The check, or null if the response does not contain a valid check.</returns>
        public static ResetForSaleCheck? GetResetForSaleCheck(AgentResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }
            try
            {
                return ResetForSaleCheck.FromJson(AgentProtocol.GetString(response.Payload, AgentProtocol.ResetForSaleCheckKey));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Payload of <see cref="StartResetForSaleMessageType"/> requests.
        /// </summary>
        /// <param name="jobId">Id of the prepared Reset for Sale job to start.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateStartResetForSalePayload(string jobId)
        {
            return new Dictionary<string, object>
            {
                [AgentProtocol.ResetForSaleJobIdKey] = jobId
            };
        }

        /// <summary>
        /// Reads the id of the prepared Reset for Sale job of a <see cref="StartResetForSaleMessageType"/> request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The job id, or null if the request does not contain one.</returns>
        public static string? GetResetForSaleJobId(AgentRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            return AgentProtocol.GetString(request.Payload, AgentProtocol.ResetForSaleJobIdKey);
        }


        #endregion

        #region Version and Cancel payload

        /// <summary>
        /// True if two agents using their ProtocolVersion speak the same protocol.
        /// </summary>
        /// <param name="otherVersion">ProtocolVersion of the other agent.</param>
        /// <returns>True if compatible.</returns>
        public static bool IsCompatible(int otherVersion)
        {
            return otherVersion == AgentProtocol.Version;
        }

        /// <summary>
        /// Creates the payload of the <see cref="GetVersionMessageType"/> responses.
        /// </summary>
        /// <param name="agentVersion">File version string of the agent assembly.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateVersionPayload(string agentVersion)
        {
            return new Dictionary<string, object>
            {
                [AgentProtocol.ProtocolVersionKey] = AgentProtocol.Version,
                [AgentProtocol.AgentVersionKey] = agentVersion ?? string.Empty
            };
        }

        /// <summary>
        /// Creates the payload of the <see cref="CancelMessageType"/> requests.
        /// </summary>
        /// <param name="requestId">Request id of the run to abort.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateCancelPayload(string requestId)
        {
            return new Dictionary<string, object>
            {
                [AgentProtocol.CancelRequestIdKey] = requestId
            };
        }

        /// <summary>
        /// Creates the payload of the <see cref="SetLogFolderMessageType"/> requests.
        /// </summary>
        /// <param name="folder">Folder for the log files, empty for the default folder.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateSetLogFolderPayload(string folder)
        {
            return new Dictionary<string, object>
            {
                [AgentProtocol.LogFolderKey] = folder
            };
        }

        /// <summary>
        /// Creates the payload of the <see cref="DelFromWebcacheV01MessageType"/> responses.
        /// The result is the deletion result code, the remaining keys are for the client log only.
        /// </summary>
        /// <param name="result">Deletion result code.</param>
        /// <param name="path">Path whose web caches were deleted.</param>
        /// <param name="deleteType">Kind of the deleted web cache.</param>
        /// <param name="logMessages">All log messages of the deletion run.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateWebCacheResultPayload(int result, string path,
            string deleteType, IReadOnlyList<string> logMessages)
        {
            return new Dictionary<string, object>
            {
                [AgentProtocol.WebCacheResultKey] = result,
                ["Path"] = path,
                ["DeleteType"] = deleteType,
                ["LogMessages"] = logMessages
            };
        }

        /// <summary>
        /// Reads the deletion result code out of a <see cref="DelFromWebcacheV01MessageType"/> response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>The deletion result code; a response without a readable result gives 1.</returns>
        public static int GetWebCacheResult(AgentResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }
            if (response.Payload == null || !response.Payload.TryGetValue(AgentProtocol.WebCacheResultKey, out var value))
            {
                return 1;
            }
            try
            {
                return value is JToken token ? token.Value<int>() : Convert.ToInt32(value);
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Creates the payload of the <see cref="WhoIsLockingMessageType"/> responses.
        /// The count duplicates the list length for readable client log output.
        /// </summary>
        /// <param name="processNames">Names of the processes holding a lock on the path.</param>
        /// <param name="path">Path the processes hold the lock on.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateLockingProcessesPayload(IReadOnlyList<string> processNames, string path)
        {
            return new Dictionary<string, object>
            {
                [AgentProtocol.LockingProcessesKey] = processNames,
                ["Count"] = processNames.Count,
                ["Path"] = path
            };
        }

        /// <summary>
        /// Reads the names of the processes holding a lock on a path out of a
        /// <see cref="WhoIsLockingMessageType"/> response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>The process names - empty for nothing held, a failed run, or a version mismatch.</returns>
        public static List<string> GetLockingProcesses(AgentResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }
            if (!response.Success || response.Payload == null
                || !response.Payload.TryGetValue(AgentProtocol.LockingProcessesKey, out var value))
            {
                return new List<string>();
            }
            if (value is JArray array)
            {
                return array.Values<string>().OfType<string>().ToList();
            }
            return value is IEnumerable<string> names ? names.ToList() : new List<string>();
        }

        /// <summary>
        /// Creates the payload of the <see cref="GetMillisecondsForGigabyteDeletionMessageType"/> responses.
        /// The benchmark details are for the client log only.
        /// </summary>
        /// <param name="millisecondsPerGigabyte">Milliseconds per gigabyte, -1 if not determinable.</param>
        /// <param name="benchmarkFileSize">Size of the written benchmark file in byte.</param>
        /// <param name="benchmarkElapsedMs">Time of the benchmark run in milliseconds.</param>
        /// <returns>The payload.</returns>
        public static Dictionary<string, object> CreateMillisecondsPerGigabytePayload(long millisecondsPerGigabyte,
            long benchmarkFileSize, double benchmarkElapsedMs)
        {
            return new Dictionary<string, object>
            {
                [AgentProtocol.MillisecondsPerGigabyteKey] = millisecondsPerGigabyte,
                ["BenchmarkFileSize"] = benchmarkFileSize,
                ["BenchmarkElapsedMs"] = benchmarkElapsedMs
            };
        }

        /// <summary>
        /// Reads the erase speed benchmark result out of a
        /// <see cref="GetMillisecondsForGigabyteDeletionMessageType"/> response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>The milliseconds per gigabyte - any negative value means no measured speed.</returns>
        public static long GetMillisecondsPerGigabyte(AgentResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }
            if (!response.Success || response.Payload == null
                || !response.Payload.TryGetValue(AgentProtocol.MillisecondsPerGigabyteKey, out var value))
            {
                return -1;
            }
            try
            {
                return value is JToken token ? token.Value<long>() : Convert.ToInt64(value);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads the folder for the log files out of a <see cref="SetLogFolderMessageType"/> request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The absolute Windows folder path, or null for the default folder.</returns>
        public static string? GetLogFolder(AgentRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (request.Payload == null || !request.Payload.TryGetValue(AgentProtocol.LogFolderKey, out var value))
            {
                return null;
            }

            string? text = value is JToken token ? token.Value<string>() : value?.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                // Empty folder resets to the default folder.
                return null;
            }

            // A folder not rooted in a drive is rejected.
            if (text.Length < 3 || !char.IsAsciiLetter(text[0]) || text[1] != ':' || text[2] != '\\' || !Path.IsPathFullyQualified(text))
            {
                return null;
            }

            return text;
        }

        /// <summary>
        /// Reads the request id to abort out of a <see cref="CancelMessageType"/> request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The request id, or null if the request does not name one.</returns>
        public static string? GetCancelRequestId(AgentRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (request.Payload == null || !request.Payload.TryGetValue(AgentProtocol.CancelRequestIdKey, out var value))
            {
                return null;
            }

            var requestId = value is JToken token ? token.Value<string>() : value?.ToString();
            if (!string.IsNullOrEmpty(requestId))
            {
                return requestId;
            }

            return null;
        }

        /// <summary>
        /// Checks the ProtocolVersion of a request against the agent protocol version.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="agentVersion">File version string of the agent assembly.</param>
        /// <returns>Null for compatible requests, otherwise the error response to send.</returns>
        public static AgentResponse? CheckRequestVersion(AgentRequest request, string agentVersion)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // GetVersion is just a query and is answered regardless of the version.
            if (request.MessageType == AgentProtocol.GetVersionMessageType || AgentProtocol.IsCompatible(request.ProtocolVersion))
            {
                return null;
            }

            return new AgentResponse
            {
                RequestId = request.RequestId,
                MessageType = "Error",
                Success = false,
                ErrorCode = AgentProtocol.VersionMismatchErrorCode,
                ErrorMessage = $"Protocol version mismatch: client uses version {request.ProtocolVersion}, agent {agentVersion} uses version {AgentProtocol.Version}",
                Payload = AgentProtocol.CreateVersionPayload(agentVersion)
            };
        }

        /// <summary>
        /// Parses the payload of a <see cref="GetVersionMessageType"/> response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>The version of the agent - unversioned old agents are <see cref="UnknownVersion"/>.</returns>
        public static AgentVersionInfo ParseVersionResponse(AgentResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            int protocolVersion = UnknownVersion;
            string? agentVersion = null;

            if (response.Payload != null)
            {
                if (response.Payload.TryGetValue(AgentProtocol.ProtocolVersionKey, out var protocolValue))
                {
                    protocolVersion = AgentProtocol.ToInt32(protocolValue);
                }
                if (response.Payload.TryGetValue(AgentProtocol.AgentVersionKey, out var agentValue))
                {
                    agentVersion = agentValue is JToken token ? token.Value<string>() : agentValue?.ToString();
                }
            }

            return new AgentVersionInfo(protocolVersion, string.IsNullOrEmpty(agentVersion) ? null : agentVersion);
        }

        /// <summary>
        /// Reads a version number, whether the value is a JToken of a deserialized payload
        /// or a plain number of a local payload.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The number, or <see cref="UnknownVersion"/> if missing or unreadable.</returns>
        private static int ToInt32(object? value)
        {
            try
            {
                return value is JToken token ? token.Value<int>() : Convert.ToInt32(value);
            }
            catch
            {
                return AgentProtocol.UnknownVersion;
            }
        }

        #endregion
    }

    /// <summary>
    /// Version of an agent as reported by a <see cref="AgentProtocol.GetVersionMessageType"/> response.
    /// </summary>
    /// <param name="ProtocolVersion">ProtocolVersion of the agent, 0 for agents without the constant.</param>
    /// <param name="AgentVersion">File version string of the agent assembly, null for older agents.</param>
    public sealed record AgentVersionInfo(int ProtocolVersion, string? AgentVersion)
    {
        /// <summary>
        /// True if the agent speaks the same protocol as this assembly.
        /// </summary>
        public bool IsCompatible => AgentProtocol.IsCompatible(this.ProtocolVersion);
    }
}

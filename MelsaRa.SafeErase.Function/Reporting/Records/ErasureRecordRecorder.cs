using System.Globalization;
using System.Security.Cryptography;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// One run recorded across its steps: starts a run
/// with a new random identifier through <see cref="Begin"/>, receives what
/// each step did, and finishes through <see cref="Complete"/>. On completion
/// the record is sealed and stored via the recorder's <see cref="ErasureRecordStore"/>
/// when one is available; a run abandoned before its finish is stored as aborted on
/// <see cref="CompleteAbandoned"/> or <see cref="Dispose"/>, so no run leaks.
/// </summary>
public sealed class ErasureRecordRecorder : IDisposable
{
    /// <summary>How long an unfinished run may stay idle before it counts as abandoned.</summary>
    public static readonly TimeSpan AbandonedAfter = TimeSpan.FromHours(24);

    /// <summary>The cap on simultaneously open runs.</summary>
    public const int MaxOpenRuns = 16;

    private static readonly object LocalLock = new();
    private static ErasureRecordRecorder _local;

    private readonly ErasureRecordStore _store;
    private readonly IErasureRecordSealer _sealer;
    private readonly Func<DateTime> _clock;
    private readonly Func<IEnumerable<Platform.Eal.DriveProperty>> _drives;
    private readonly bool? _isRecoveryEnvironment;
    private readonly ErasureRecordChain _chain;
    private readonly Func<string, bool> _eraseFile;
    private bool _disposed;
    private readonly object _lock = new();
    private readonly Dictionary<Guid, (ErasureRecordSession Session, string Owner)> _open = new();

    public ErasureRecordRecorder(ErasureRecordStore store, IErasureRecordSealer sealer = null,
        Func<DateTime> clock = null, Func<IEnumerable<Platform.Eal.DriveProperty>> drives = null,
        bool? isRecoveryEnvironment = null, Func<string, bool> eraseFile = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _sealer = sealer ?? new JsonErasureRecordSealer();
        _clock = clock ?? (() => DateTime.UtcNow);
        _drives = drives;
        _isRecoveryEnvironment = isRecoveryEnvironment;
        _chain = store.IsAvailable ? new ErasureRecordChain(store) : null;
        _eraseFile = eraseFile ?? EraseWithEngine;
    }

    private static bool EraseWithEngine(string path)
    {
        Platform.Eal.RunList([path], EraseMethod.Random, analyzeOnly: false, callback: null, followLinks: false);
        return !File.Exists(path);
    }

    /// <summary>
    /// The recorder for this computer - the store under the machine's common application
    /// data folder when running elevated, the admin folder remembered otherwise - created
    /// on first use.
    /// </summary>
    public static ErasureRecordRecorder Local
    {
        get
        {
            lock (LocalLock)
            {
                return _local ??= new ErasureRecordRecorder(
                    Helper.IsStartedAsAdministrator
                        ? ErasureRecordStore.ForThisComputer()
                        : new ErasureRecordStore(rememberAdminFolder: true),
                    Signing.ErasureRecordSigning.ForLocalExecutor());
            }
        }
        internal set
        {
            lock (LocalLock)
                _local = value;
        }
    }

    /// <summary>The store this recorder writes to.</summary>
    public ErasureRecordStore Store => _store;

    /// <summary>The sealer used for records and deletion notes.</summary>
    public IErasureRecordSealer Sealer => _sealer;

    /// <summary>How many runs are open right now.</summary>
    public int OpenRuns { get { lock (_lock) { return _open.Count; } } }

    /// <summary>
    /// Begins an erasure record with a new random record identifier, after storing runs
    /// that were abandoned, and returns the session that collects START and the step data
    /// until <see cref="Complete"/>. Only the given owner can find or finish the run.
    /// </summary>
    public ErasureRecordSession Begin(ErasureRecordStart start, string account, string owner)
    {
        ArgumentNullException.ThrowIfNull(start);
        CompleteAbandoned();
        var recordId = Guid.NewGuid();
        var session = new ErasureRecordSession(
            recordId, start, account, Truncate(_clock()), _drives, _isRecoveryEnvironment,
            null, null);
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_open.Count >= MaxOpenRuns)
                throw new InvalidOperationException(
                    $"Too many erasure records in progress ({_open.Count}).");
            _open[recordId] = (session, owner);
        }
        return session;
    }

    /// <summary>
    /// The run of this account still in progress, or none when the run is not open (ended
    /// already, or begun by another account).
    /// </summary>
    public ErasureRecordSession Find(Guid recordId, string owner)
    {
        lock (_lock)
            return _open.TryGetValue(recordId, out var run) && IsOwner(run.Owner, owner) ? run.Session : null;
    }

    /// <summary>
    /// Finishes a run from the step data gathered: the record is sealed and
    /// stored under its generated identifier. <paramref name="owner"/> must
    /// match the owner given at <see cref="Begin"/>.
    /// </summary>
    public ErasureRecordResult Complete(Guid recordId, ErasureRecordEnd end, string owner)
    {
        ArgumentNullException.ThrowIfNull(end);
        ErasureRecordSession session;
        lock (_lock)
        {
            if (!_open.TryGetValue(recordId, out var run) || !IsOwner(run.Owner, owner))
                throw new KeyNotFoundException($"No erasure record {recordId} in progress for this account.");
            session = run.Session;
            _open.Remove(recordId);
        }
        return Finish(session, end);
    }

    /// <summary>
    /// Stores the records of runs left unfinished and idle longer than the given
    /// limit - their aborted records. Called when beginning as well, so a run that
    /// is never finished does not stay pending forever; safe to call at any time.
    /// </summary>
    public IReadOnlyList<ErasureRecordResult> CompleteAbandoned(TimeSpan? idle = null)
    {
        var limit = _clock() - (idle ?? AbandonedAfter);
        List<ErasureRecordSession> stale;
        lock (_lock)
        {
            stale = [.. _open.Values.Select(open => open.Session).Where(session => session.LastActivityUtc <= limit)];
            foreach (var session in stale)
                _open.Remove(session.RecordId);
        }
        return stale
            .Select(session => Finish(session, new ErasureRecordEnd { Status = RecordStatus.Aborted }))
            .ToList();
    }

    /// <summary>
    /// Stores the records of runs that did not finish, as aborted; the recorder
    /// must not be used afterwards. Idempotent.
    /// </summary>
    public void Dispose()
    {
        List<ErasureRecordSession> open;
        lock (_lock)
        {
            if (_disposed)
                return;
            _disposed = true;
            open = [.. _open.Values.Select(entry => entry.Session)];
            _open.Clear();
        }
        foreach (var session in open)
            Finish(session, new ErasureRecordEnd { Status = RecordStatus.Aborted });
    }

    private ErasureRecordResult Finish(ErasureRecordSession session, ErasureRecordEnd end)
    {
        var record = session.Build(end, Truncate(_clock()));
        string storeError = null;
        ErasureRecordResult result;
        if (_chain is not null)
        {
            try
            {
                _store.EnsureFolder();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                storeError = ex.Message;
                Helper.LogException(ex);
            }
        }

        if (_chain is not null && storeError is null)
        {
            result = _chain.Append(link =>
            {
                record.Sequence = link.Sequence;
                record.PreviousRecordHash = link.PreviousHash;
                return (SealAndStore(record), ErasureRecordSerializer.ComputeHash(ErasureRecordSerializer.SerializeCanonical(record)));
            });
        }
        else
        {
            result = SealAndStore(record) with { StoreError = storeError };
        }

        var number = record.Sequence?.ToString(CultureInfo.InvariantCulture) ?? "none";
        ServiceInterface.WriteToLog(
            $"Erasure record {record.RecordId} complete ({record.Job.Status}, {record.Targets.Count} targets, number {number}, {result.FileExtension}): {result.StorePath ?? result.StoreError ?? "no store in this environment"}");
        return result;
    }

    private ErasureRecordResult SealAndStore(ErasureRecord record)
    {
        var sealed_ = ErasureRecordSealing.Seal(_sealer, record);
        string storedPath = null;
        string storeError = null;
        if (_store.IsAvailable)
        {
            try
            {
                storedPath = _store.Save(record, sealed_.Content, sealed_.FileExtension);
            }
            catch (Exception ex)
            {
                storeError = ex.Message;
                Helper.LogException(ex);
            }
        }

        if (sealed_.Error is not null)
            ServiceInterface.WriteToLog($"Erasure record {record.RecordId}: {sealed_.Error}");
        if (sealed_.TimestampError is not null)
            ServiceInterface.WriteToLog($"Erasure record {record.RecordId}: no timestamp yet, it is added later: {sealed_.TimestampError}");

        return new ErasureRecordResult(record.RecordId, sealed_.FileExtension, sealed_.Content, storedPath, storeError, sealed_.Error,
            sealed_.TimestampError);
    }

    /// <summary>The chain this recorder appends to, or none when the store cannot be written.</summary>
    public ErasureRecordChain Chain => _chain;

    /// <summary>
    /// Deletes an erasure record: the record's file is erased, and a deletion note
    /// takes its place as the next number in the chain.
    /// </summary>
    /// <exception cref="InvalidOperationException">No store on this computer.</exception>
    /// <exception cref="KeyNotFoundException">No such record in the store.</exception>
    public ErasureRecordDeletionNote DeleteRecord(Guid recordId, string account)
    {
        var chain = _chain ?? throw new InvalidOperationException("This computer keeps no store of erasure records.");
        return chain.Append(link =>
        {
            var element = chain.FindRecord(recordId)
                ?? throw new KeyNotFoundException($"The erasure record {recordId} is not in the store.");
            var note = new ErasureRecordDeletionNote
            {
                NoteId = Guid.NewGuid(),
                Sequence = link.Sequence,
                PreviousRecordHash = link.PreviousHash,
                DeletedRecordId = recordId,
                DeletedSequence = element.Sequence,
                DeletedRecordHash = element.Hash,
                DeletedUtc = Truncate(_clock()),
                Account = ErasureRecordText.Clean(account),
                Product = ErasureRecordContext.CurrentProduct(),
                Host = ErasureRecordContext.CurrentHost(),
            };
            var sealed_ = ErasureRecordSealing.Seal(_sealer, note);
            _store.Save(note, sealed_.Content, sealed_.FileExtension);
            if (element.Path is not null && !_eraseFile(element.Path))
                ServiceInterface.WriteToLog($"Erasure record {recordId}: the file could not be erased: {element.Path}");
            ServiceInterface.WriteToLog(
                $"Erasure record {recordId} (number {element.Sequence}) deleted by {note.Account}; deletion note number {note.Sequence}");
            var noteHash = ErasureRecordSerializer.ComputeHash(ErasureRecordSerializer.SerializeCanonical(note));
            return (note, noteHash);
        });
    }

    private static bool IsOwner(string runOwner, string owner)
    {
        return runOwner is not null
            ? string.Equals(runOwner, owner, StringComparison.OrdinalIgnoreCase)
            : owner is null;
    }

    /// <summary>The same instant rounded down to the whole second.</summary>
    private static DateTime Truncate(DateTime utc)
    {
        return new DateTime(utc.Ticks - utc.Ticks % 10_000_000, DateTimeKind.Utc);
    }
}

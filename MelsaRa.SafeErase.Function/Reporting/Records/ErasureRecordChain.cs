using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// The chain of the erasure records: the single place, where a new element is assigned its
/// sequence number and its link to the previous one.<br/>
/// Because the computers run their erasures independent of each other and the records would
/// otherwise come from one shared counter, the counter is kept as a file in the same folder —
/// and the read of the counter, the assignment and the writing of the new element happen
/// together, protected against concurrent access also between several processes (the mutex
/// name is derived from the name of the folder).<br/>
/// The record and its deletion note are two different files; if a write fails in between, the
/// chain shows the respective sequence number as a gap (detectable by the software), never as
/// a silently altered chain.
/// </summary>
public sealed class ErasureRecordChain
{
	/// <summary>File name of the counter file inside the same folder as the records.</summary>
	public const string StateFileName = "ChainState.json";

	/// <summary>Prefix of the records' file names.</summary>
	public const string RecordFilePrefix = "ErasureRecord_";

	/// <summary>Prefix of the deletion notes' file names.</summary>
	public const string DeletionNoteFilePrefix = "ErasureRecordDeletion_";

	private readonly ErasureRecordStore _store;
	private readonly string _mutexName;

	public ErasureRecordChain(ErasureRecordStore store)
	{
		_store = store ?? throw new ArgumentNullException(nameof(store));
		if (store.Folder == null)
		{
			throw new ArgumentException("A chain needs a store.", nameof(store));
		}
		// Global across sessions; the SHA of the folder offers 16 hex characters — well below
		// the 260 character limit for named objects.
		_mutexName = @"Global\VelmeLio.ErasureRecordChain." +
						Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(store.Folder.ToUpperInvariant())))[..16];
	}

	private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Executes the append closure while the chain of this folder is locked against all
	/// other writers. The closure reads the predecessor of the new element — (0, null) for
	/// the first one — builds it from it and returns the content hash of what it persisted;
	/// only then the counter file advances.
	/// </summary>
	public T Append<T>(Func<ChainLink, (T Result, string? Content)> append)
	{
		ArgumentNullException.ThrowIfNull(append);
		using var mutex = new Mutex(false, _mutexName);
		bool acquired;
		try
		{
			acquired = mutex.WaitOne(LockTimeout);
		}
		catch (AbandonedMutexException)
		{
			// A writer terminated while holding the lock — acquired anyway.
			acquired = true;
		}
		if (!acquired)
		{
			throw new TimeoutException("The chain of the erasure records is locked.");
		}
		try
		{
			var state = LoadState();
			var (result, hash) = append(new ChainLink(state.Last + 1, state.Hash));
			if (hash != null)
			{
				SaveState(state.Last + 1, hash);
			}
			return result;
		}
		finally
		{
			mutex.ReleaseMutex();
		}
	}

	/// <summary>
	/// All records and deletion notes of the folder, ordered by sequence number — signatures
	/// are not judged here, the caller reacts to invalid ones.
	/// </summary>
	public List<ChainElement> ReadElements()
	{
		var elements = new List<ChainElement>();
		if (!Directory.Exists(_store.Folder))
		{
			return elements;
		}
		foreach (var path in Directory.EnumerateFiles(_store.Folder!))
		{
			var name = Path.GetFileName(path);
			if (!name.StartsWith(RecordFilePrefix, StringComparison.OrdinalIgnoreCase) &&
				!name.StartsWith(DeletionNoteFilePrefix, StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			if (ReadElement(path) is { } element)
			{
				elements.Add(element);
			}
		}
		return elements.OrderBy(e => e.Sequence).ToList();
	}

	/// <summary>Reads a record or deletion note file; null if the file cannot be read.</summary>
	internal static ChainElement? ReadElement(string path)
	{
		try
		{
			var check = ErasureRecordVerifier.Verify(File.ReadAllBytes(path));
			// Only Invalid counts as a broken signature.
			var signatureValid = check.State != RecordSignatureState.Invalid;
			if (check.DeletionNote is { } note)
			{
				return new ChainElement
				{
					Sequence = note.Sequence,
					Kind = ChainElementKind.DeletionNote,
					Id = note.NoteId,
					Hash = check.ContentHash!,
					PreviousHash = note.PreviousRecordHash,
					SignatureValid = signatureValid,
					DeletedRecordId = note.DeletedRecordId,
					DeletedSequence = note.DeletedSequence,
					DeletedHash = note.DeletedRecordHash,
					Path = path
				};
			}
			if (check.Record is { Sequence: { } sequence } record && check.ContentHash != null)
			{
				return new ChainElement
				{
					Sequence = sequence,
					Kind = ChainElementKind.Record,
					Id = record.RecordId,
					Hash = check.ContentHash,
					PreviousHash = record.PreviousRecordHash,
					SignatureValid = signatureValid,
					Path = path
				};
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Helper.LogException(ex);
		}
		return null;
	}

	/// <summary>
	/// The report over the whole chain of the erasure records: all elements with their
	/// signature state, plus the sequence numbers which do not show up in the chain (gaps —
	/// deliberately deleted elements, or write errors between the record and its counter
	/// advance).
	/// </summary>
	public ErasureRecordChainReport Verify()
	{
		var elements = ReadElements();
		var state = LoadState(elements);
		// Each sequence number counts once; a duplicate number or a broken signature is
		// reported for that number.
		var positions = new Dictionary<long, string?>();
		var missing = new HashSet<long>();
		foreach (var element in elements)
		{
			if (!element.SignatureValid || !positions.TryAdd(element.Sequence, element.Hash))
			{
				missing.Add(element.Sequence);
			}
		}
		// A deletion note renders its deleted element verifiable, even when the element
		// itself is gone — its sequence number is not a gap then.
		foreach (var note in elements.Where(e => e.Kind == ChainElementKind.DeletionNote &&
												e.DeletedSequence is not null && e.DeletedHash is not null))
		{
			if (!positions.TryAdd(note.DeletedSequence!.Value, note.DeletedHash) &&
				positions[note.DeletedSequence!.Value] != note.DeletedHash)
			{
				missing.Add(note.DeletedSequence.Value);
			}
		}
		for (var sequence = 1L; sequence <= state.Last; sequence++)
		{
			if (!positions.ContainsKey(sequence))
			{
				missing.Add(sequence);
			}
		}
		// The link of each element has to match the content hash of its predecessor;
		// the first element carries no predecessor.
		foreach (var element in elements)
		{
			var expected = element.Sequence > 1 && positions.TryGetValue(element.Sequence - 1, out var hash)
				? hash
				: null;
			if (element.Sequence > 1 && expected != null && !string.Equals(element.PreviousHash, expected, StringComparison.Ordinal))
			{
				missing.Add(element.Sequence);
			}
			if (element.Sequence == 1 && element.PreviousHash is not null)
			{
				missing.Add(1);
			}
		}
		return new ErasureRecordChainReport
		{
			ComputerName = Environment.MachineName,
			LastSequence = state.Last,
			Elements = elements,
			Gaps = missing.Order().ToList()
		};
	}

	/// <summary>The chain element of a record, if present in this folder.</summary>
	public ChainElement? FindRecord(Guid recordId) =>
		ReadElements().FirstOrDefault(e => e.Kind == ChainElementKind.Record && e.Id == recordId);

	/// <summary>
	/// The counter and the hash of the last element of the chain — from the state file, and
	/// from the files themselves where the state file is missing or stale.
	/// </summary>
	private (long Last, string? Hash) LoadState(List<ChainElement>? elements = null)
	{
		long last = 0;
		string? hash = null;
		try
		{
			if (File.Exists(StatePath))
			{
				using var json = JsonDocument.Parse(File.ReadAllBytes(StatePath));
				last = json.RootElement.GetProperty("lastSequence").GetInt64();
				hash = json.RootElement.GetProperty("lastHash").GetString();
			}
		}
		catch (Exception ex) when (ex is JsonException or IOException or KeyNotFoundException or InvalidOperationException or FormatException)
		{
			Helper.LogException(ex);
		}
		elements ??= ReadElements();
		if (elements.Count > 0 && elements[^1].Sequence > last)
		{
			last = elements[^1].Sequence;
			hash = elements[^1].Hash;
		}
		return (last, hash);
	}

	private void SaveState(long last, string lastHash)
	{
		var path = StatePath;
		var temporary = path + ".tmp";
		File.WriteAllText(temporary,
			JsonSerializer.Serialize(new { lastSequence = last, lastHash }));
		File.Move(temporary, path, overwrite: true);
	}

	private string StatePath => Path.Combine(_store.Folder!, StateFileName);
}

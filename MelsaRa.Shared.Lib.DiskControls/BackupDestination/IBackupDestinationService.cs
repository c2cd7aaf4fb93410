using System.Collections.Generic;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Typed boundary between the backup destination UI and persisted backup destination policy.
/// The hosting app supplies storage; this project supplies defaults and validation vocabulary.
/// </summary>
public interface IBackupDestinationService
{
  /// <summary>
  /// Returns the configured destinations in their priority order: the first item is the
  /// primary/recommended destination where the service exposes that concept.
  /// </summary>
  List<BackupDestination> GetAll();

  /// <summary>Adds a new destination after the host-provided policy accepted it.</summary>
  void Add(BackupDestination destination);

  /// <summary>Updates an existing destination after the host-provided policy accepted changes.</summary>
  void Update(BackupDestination destination);

  /// <summary>
  /// Removes a destination by id; unknown ids are ignored so re-entrant dialog clicks
  /// never throw.
  /// </summary>
  void Remove(string id);

  /// <summary>Marks a destination as primary/recommended.</summary>
  void SetPrimary(string id);

  /// <summary>Moves a destination one step in the ordered default-destination list.</summary>
  /// <param name="id">Destination to move.</param>
  /// <param name="direction">
  /// <c>-1</c> = up (toward primary/first), <c>+1</c> = down (toward last). Clamped at the list edges,
  /// with no-op at the edge.
  /// </param>
  void MovePriority(string id, int direction);

  /// <summary>Persists all in-memory edits to durable storage.</summary>
  void SaveChanges();
}

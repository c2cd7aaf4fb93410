namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// What an interrupted multipart upload needs to be continued by a later run: the upload on the service and the
    /// source file it was started for. The caller persists it between runs.
    /// </summary>
    public sealed class ResumableUploadState
    {
        public string Key { get; init; } = string.Empty;
        public string UploadId { get; init; } = string.Empty;
        public long PartSize { get; init; }
        public long SourceLength { get; init; }
        public DateTime SourceLastWriteUtc { get; init; }
        public string Sha256 { get; init; } = string.Empty;
        public DateTime StartedUtc { get; init; }
    }

    /// <summary>
    /// Hands the state a former run saved to <see cref="IResumableFileStore.WriteFileResumable"/>, and the state of the
    /// running upload back to the caller, who keeps it for the next run.
    /// </summary>
    public class UploadResume
    {
        private readonly Action<ResumableUploadState?> _save;

        /// <param name="previous">The state a former run saved; null when there is none.</param>
        /// <param name="save">Persists the state of the running upload; null = nothing left to resume.</param>
        public UploadResume(ResumableUploadState? previous, Action<ResumableUploadState?> save)
        {
            Previous = previous;
            _save = save ?? throw new ArgumentNullException(nameof(save));
        }

        /// <summary>The state a former run saved.</summary>
        public ResumableUploadState? Previous { get; }

        /// <summary>The bytes of the file that were already on the service when the upload was resumed.</summary>
        public long ResumedBytes { get; set; }

        /// <summary>Saves the state of the running upload; null when nothing is left to resume.</summary>
        public void Save(ResumableUploadState? state)
        {
            _save(state);
        }
    }
}

using System.Net;
using System.Net.Http;

namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// A request body sent from a stream in chunks, reporting the progress of each. It starts from the beginning of the
    /// stream on every send - a retried request hands over the same stream - and does not dispose it.
    /// </summary>
    internal sealed class ProgressStreamContent : HttpContent
    {
        private const int ChunkSize = 64 * 1024;

        private readonly Stream _content;
        private readonly long _length;
        private readonly FileStoreProgress _progress;
        private readonly CancellationToken _token;

        public ProgressStreamContent(Stream content, long length, FileStoreProgress progress, CancellationToken token)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _length = length;
            _progress = progress;
            _token = token;
            Headers.ContentLength = length;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            return SerializeToStreamAsync(stream, context, _token);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_token, cancellationToken);
            _content.Seek(0, SeekOrigin.Begin);
            var buffer = new byte[ChunkSize];
            long sent = 0;
            while (sent < _length)
            {
                var read = await _content.ReadAsync(buffer, 0, (int) Math.Min(buffer.Length, _length - sent), linked.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    throw new IOException("The content ended after " + sent + " of " + _length + " bytes.");
                }
                await stream.WriteAsync(buffer, 0, read, linked.Token).ConfigureAwait(false);
                sent += read;
                if (_progress != null && !_progress(sent, _length))
                {
                    throw new OperationCanceledException("The transfer was cancelled.");
                }
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }
    }
}

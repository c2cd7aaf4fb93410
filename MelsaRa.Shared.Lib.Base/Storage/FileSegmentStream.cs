namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// A read-only, seekable view of one part of a stream. It does not close the source: one file stream serves all
    /// parts of an upload and all attempts of each part.
    /// </summary>
    internal sealed class FileSegmentStream : Stream
    {
        private readonly Stream _source;
        private readonly long _offset;
        private readonly long _length;
        private long _position;

        public FileSegmentStream(Stream source, long offset, long length)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _offset = offset;
            _length = length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => _length;

        public override long Position
        {
            get => _position;
            set => Seek(value, SeekOrigin.Begin);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var remaining = _length - _position;
            if (remaining <= 0)
            {
                return 0;
            }
            _source.Position = _offset + _position;
            var read = _source.Read(buffer, offset, (int) Math.Min(count, remaining));
            _position += read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            var target = origin switch
            {
                SeekOrigin.Begin => offset,
                SeekOrigin.Current => _position + offset,
                _ => _length + offset
            };
            if (target < 0)
            {
                throw new IOException("A position before the start of the part was requested.");
            }
            _position = target;
            return _position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

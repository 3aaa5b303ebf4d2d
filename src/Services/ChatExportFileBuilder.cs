namespace SelviVia.Client.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Renders <see cref="StringBuilder"/> chunks straight into UTF-8 byte chunks, so the whole
/// document never exists as a UTF-16 <see cref="string"/> at once and the finished bytes are
/// never a single array.
/// </summary>
/// <remarks>
/// It is also a write-only <see cref="Stream"/>: written bytes are copied into the same chunks,
/// and every asynchronous write and flush waits on the pacer.
/// </remarks>
internal sealed class ChatExportFileBuilder : Stream
{
    /// <summary>
    /// 64 KiB per chunk. A 200,000-byte document ends up as three full chunks plus one of 3,392
    /// bytes.
    /// </summary>
    private const int ChunkSize = 64 * 1024;

    private readonly string _fileName;
    private readonly string _mimeType;
    private readonly ChatExportPacer _pacer;

    private readonly List<ArraySegment<byte>> _chunks = new();
    /// <summary>
    /// No byte-order mark, so the document starts with its first character. The encoder is stateful
    /// and keeps a high surrogate that ends one StringBuilder chunk until its low surrogate
    /// arrives.
    /// </summary>
    private readonly System.Text.Encoder _encoder = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetEncoder();

    private byte[] _current = new byte[ChunkSize];
    private int _used;
    private long _length;
    private bool _completed;

    public ChatExportFileBuilder(string fileName, string mimeType, ChatExportPacer pacer)
    {
        _fileName = fileName;
        _mimeType = mimeType;
        // A null pacer falls back to ChatExportPacer.None, so every TickAsync call below has a
        // target.
        _pacer = pacer ?? ChatExportPacer.None;
    }

    /// <summary>
    /// Drains <paramref name="text"/> into the document and clears it, so its UTF-16 chunks can be
    /// collected as they are encoded instead of being kept beside their UTF-8 form for the whole render.
    /// </summary>
    public async Task AppendAsync(StringBuilder text, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        // GetChunks walks the builder's internal chunks in order without building a string first.
        foreach (var chunk in text.GetChunks())
        {
            Encode(chunk.Span, flush: false);
        }

        // The builder must not be changed during GetChunks, so it is cleared only after
        // enumeration ends.
        text.Clear();
        // Yields once per appended block, after encoding, so a long render gives the pacer a
        // chance between blocks.
        await _pacer.TickAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Flushes the encoder's pending state and returns the document. Encoding happens only on the
    /// first call; later calls return a file over the same chunks.
    /// </summary>
    public ChatExportFile Complete()
    {
        if (!_completed)
        {
            // An empty flushing call writes out a surrogate still held by the encoder. Skipping it
            // would lose a trailing character.
            Encode(ReadOnlySpan<char>.Empty, flush: true);
            // This also swaps in a new empty buffer, so later Stream writes never alter bytes
            // already given to the returned file.
            SealCurrent();
            _completed = true;
        }

        // The returned file shares _chunks, so any later append or write would show up in files
        // already handed out.
        return new ChatExportFile(_fileName, _mimeType, _chunks, _length);
    }

    private void Encode(ReadOnlySpan<char> chars, bool flush)
    {
        var completed = false;
        while (!completed)
        {
            EnsureRoom();
            // This writes into the free tail of the current chunk. bytesUsed is at most that tail,
            // and _length always equals the sum of all chunk bytes written.
            _encoder.Convert(chars, _current.AsSpan(_used), flush,
                out var charsUsed, out var bytesUsed, out completed);
            _used += bytesUsed;
            _length += bytesUsed;
            chars = chars[charsUsed..];

            // A full buffer makes the encoder stop before the data is exhausted; start a new one.
            // No progress at all means the current buffer could not hold the next sequence —
            // sealing here prevents an infinite loop.
            if (!completed && bytesUsed == 0 && charsUsed == 0)
            {
                SealCurrent();
            }
        }
    }

    private void EnsureRoom()
    {
        // Keep at least 8 bytes free so a character is never stranded half-encoded at the end
        // of a chunk.
        if (_current.Length - _used < 8)
        {
            // Sealing drops the unused tail of the old array. The chunk keeps only _used bytes.
            SealCurrent();
        }
    }

    private void SealCurrent()
    {
        if (_used > 0)
        {
            // An empty buffer is never added, so every chunk has at least one byte.
            _chunks.Add(new ArraySegment<byte>(_current, 0, _used));
        }

        // A new array is allocated rather than reused, because the sealed segment still points at
        // the old one.
        _current = new byte[ChunkSize];
        _used = 0;
    }

    // --- Stream: write-only, no seeking ------------------------------------------------------

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => _length;
    public override long Position
    {
        get => _length;
        set => throw new NotSupportedException();
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        while (!buffer.IsEmpty)
        {
            // Raw bytes are split at any position. Unlike Encode, there is no character boundary
            // to respect here.
            if (_used == _current.Length)
            {
                SealCurrent();
            }

            // Copies whichever is smaller, the remaining input or the room left, so one large
            // write fills several chunks in turn.
            var room = Math.Min(buffer.Length, _current.Length - _used);
            buffer[..room].CopyTo(_current.AsSpan(_used));
            _used += room;
            _length += room;
            buffer = buffer[room..];
        }
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(new ReadOnlySpan<byte>(buffer, offset, count));

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        Write(buffer.Span);
        await _pacer.TickAsync(cancellationToken).ConfigureAwait(false);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(new ReadOnlyMemory<byte>(buffer, offset, count), cancellationToken).AsTask();

    /// <summary>
    /// Nothing is buffered outside the chunks, so there is nothing to flush.
    /// </summary>
    public override void Flush()
    {
    }

    /// <summary>
    /// Flushing only paces; like WriteAsync, it can be cancelled while waiting.
    /// </summary>
    public override Task FlushAsync(CancellationToken cancellationToken) => _pacer.TickAsync(cancellationToken);

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

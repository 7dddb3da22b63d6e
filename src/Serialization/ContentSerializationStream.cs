/*
 * A write-only stream that sits between JsonSerializer and the envelope stream: on the first write
 * it emits the content property name, then passes JSON through either unchanged or gzip-compressed
 * and base64-encoded as the body of a JSON string. Flush does nothing, so compressed output is
 * complete only after Dispose.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NATS.Client.Core;
using Elladex.Nats.Models;

namespace Elladex.Nats.Serialization;

internal sealed class ContentSerializationStream(Stream stream, bool shouldGzip) : Stream, IDisposable
{
    private readonly Stream _internalWriter = stream;
    private readonly bool _shouldGzip = shouldGzip;
    private bool _propertyNameWritten = false;
    static readonly byte[] BeforeContent = ",\"content\":".ToUtf8Bytes();
    static readonly byte[] BeforeCompressContent = ",\"content\":\"".ToUtf8Bytes();
    CryptoStream _cryptoStream;
    System.IO.Compression.GZipStream _gzipStream;

    public override bool CanRead { get; } = false;
    public override bool CanSeek { get; } = false;
    public override bool CanWrite { get; } = true;

    public override long Length { get; }
    public override long Position { get; set; }

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (this._shouldGzip)
        {
            if (_propertyNameWritten == false)
            {
                _internalWriter.Write(BeforeCompressContent);
                _propertyNameWritten = true;
            }

            // The layers are built on the first write: bytes pass through gzip, then base64, then
            // reach the envelope stream; leaveOpen keeps the envelope stream usable after
            // disposal.
            if (_cryptoStream == null)
            {
                _cryptoStream = new(this._internalWriter, new ToBase64Transform(), CryptoStreamMode.Write, leaveOpen: true);
            }

            if (_gzipStream == null)
            {
                _gzipStream = new(_cryptoStream, System.IO.Compression.CompressionMode.Compress, leaveOpen: true);
            }

            _gzipStream.Write(buffer, offset, count);
        }
        else
        {
            if (_propertyNameWritten == false)
            {
                _internalWriter.Write(BeforeContent);
                _propertyNameWritten = true;
            }

            _internalWriter.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// Redeclaring IDisposable on the class makes a using statement call this method. Disposing
    /// gzip first writes its trailer into the base64 layer, then disposing that layer emits the
    /// final padded base64 block.
    /// </summary>
    public new void Dispose()
    {
        _gzipStream?.Dispose();
        _cryptoStream?.Dispose();
        base.Dispose();
    }
}

/*
 * Reads and writes the protected package format shared by documents and web bundles. A package is
 * a 64-byte clear header followed by the plaintext in 64 KiB chunks, each sealed with AES-256-GCM
 * under the release key and followed by its 16-byte tag. The header carries the kind's signature,
 * the content ID, the release ID and the plaintext length, so ReadIdentity reads them without the
 * key. Every chunk is sealed with the whole header as associated data and a nonce made of the
 * header's random nonce prefix and the chunk index, so a changed header byte, a changed, moved or
 * dropped chunk, or extra bytes make Validate fail.
 *
 * Header (integers big-endian, GUIDs in RFC 4122 byte order):
 *   0  8  signature "MVXPDF1\0" (document) or "MVXWEB1\0" (web bundle)
 *   8 16  content ID
 *  24 16  release ID
 *  40  8  plaintext length
 *  48  4  chunk size (65,536)
 *  52  8  nonce prefix (random)
 *  60  4  reserved, zero
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MisaVex.ProtectedContent.Core;

public static class PdfPackage
{
    private const int HeaderBytes = 64;
    private const int ChunkBytes = 64 * 1024;
    private const int TagBytes = 16;
    private const int KeyBytes = 32;

    /// <summary>The largest plaintext a package may hold (128 MiB).</summary>
    public const long MaximumPlaintextBytes = 128L * 1024 * 1024;

    private static readonly byte[] DocumentSignature = "MVXPDF1\0"u8.ToArray();
    private static readonly byte[] WebSignature = "MVXWEB1\0"u8.ToArray();

    /// <summary>
    /// Encrypts the plaintext from its current position to its end into the cipher stream.
    /// </summary>
    public static void Encrypt(Stream plain, Stream cipher, byte[] key, Guid contentId, Guid releaseId,
        CancellationToken ct, ProtectedPackageKind kind = ProtectedPackageKind.Document)
    {
        CheckKey(key);
        var length = plain.Length - plain.Position;
        if (length > MaximumPlaintextBytes)
            throw new InvalidDataException("Protected content exceeds the 128 MiB limit.");
        var header = new byte[HeaderBytes];
        Signature(kind).CopyTo(header, 0);
        contentId.TryWriteBytes(header.AsSpan(8, 16), bigEndian: true, out _);
        releaseId.TryWriteBytes(header.AsSpan(24, 16), bigEndian: true, out _);
        BinaryPrimitives.WriteInt64BigEndian(header.AsSpan(40), length);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(48), ChunkBytes);
        RandomNumberGenerator.Fill(header.AsSpan(52, 8));
        cipher.Write(header);

        using var aes = new AesGcm(key, TagBytes);
        var buffer = new byte[ChunkBytes];
        var sealedChunk = new byte[ChunkBytes];
        var tag = new byte[TagBytes];
        var nonce = new byte[12];
        var chunks = ChunkCount(length);
        for (var index = 0; index < chunks; index++)
        {
            ct.ThrowIfCancellationRequested();
            var size = ChunkLength(length, index);
            plain.ReadExactly(buffer, 0, size);
            Nonce(header, index, nonce);
            aes.Encrypt(nonce, buffer.AsSpan(0, size), sealedChunk.AsSpan(0, size), tag, header);
            cipher.Write(sealedChunk, 0, size);
            cipher.Write(tag);
        }
        CryptographicOperations.ZeroMemory(buffer);
    }

    /// <summary>
    /// Reads the header from the stream's current position and returns the identity it carries,
    /// without the key. Fails when the signature does not match the kind or the header is malformed.
    /// </summary>
    public static PdfPackageIdentity ReadIdentity(Stream cipher, ProtectedPackageKind kind = ProtectedPackageKind.Document)
        => Parse(ReadHeader(cipher), kind);

    /// <summary>
    /// Authenticates the whole package from the stream's current position: the header must carry
    /// the expected identity, the length must match the header, and every chunk must open under
    /// the key. The plaintext is discarded.
    /// </summary>
    public static void Validate(Stream cipher, byte[] key, PdfPackageIdentity expected,
        ProtectedPackageKind kind = ProtectedPackageKind.Document)
    {
        CheckKey(key);
        var start = cipher.Position;
        var header = ReadHeader(cipher);
        var identity = Parse(header, kind);
        if (identity != expected)
            throw new InvalidDataException("Protected package identity does not match the release.");
        if (cipher.Length - start != CiphertextLength(identity.PlaintextBytes))
            throw new InvalidDataException("Protected package length does not match its header.");

        using var aes = new AesGcm(key, TagBytes);
        var sealedChunk = new byte[ChunkBytes + TagBytes];
        var opened = new byte[ChunkBytes];
        var nonce = new byte[12];
        var chunks = ChunkCount(identity.PlaintextBytes);
        try
        {
            for (var index = 0; index < chunks; index++)
            {
                var size = ChunkLength(identity.PlaintextBytes, index);
                cipher.ReadExactly(sealedChunk, 0, size + TagBytes);
                Nonce(header, index, nonce);
                aes.Decrypt(nonce, sealedChunk.AsSpan(0, size), sealedChunk.AsSpan(size, TagBytes),
                    opened.AsSpan(0, size), header);
            }
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new InvalidDataException("Protected package failed authentication.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(opened);
        }
    }

    /// <summary>
    /// Header plus one tag per started chunk; an empty plaintext still has one sealed empty chunk.
    /// </summary>
    public static long CiphertextLength(long plaintextBytes) => HeaderBytes + plaintextBytes + ChunkCount(plaintextBytes) * (long)TagBytes;

    private static int ChunkCount(long plaintextBytes) => (int)Math.Max(1, (plaintextBytes + ChunkBytes - 1) / ChunkBytes);

    /// <summary>The plaintext length of chunk index: a full chunk, or what is left for the last one.</summary>
    private static int ChunkLength(long plaintextBytes, int index) => (int)Math.Min(ChunkBytes, plaintextBytes - (long)index * ChunkBytes);

    private static byte[] Signature(ProtectedPackageKind kind) => kind switch
    {
        ProtectedPackageKind.Document => DocumentSignature,
        ProtectedPackageKind.StaticWeb => WebSignature,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    private static void CheckKey(byte[] key)
    {
        if (key.Length != KeyBytes) throw new CryptographicException("The release key must be 256 bits.");
    }

    private static byte[] ReadHeader(Stream cipher)
    {
        var header = new byte[HeaderBytes];
        try { cipher.ReadExactly(header); }
        catch (EndOfStreamException) { throw new InvalidDataException("Protected package is truncated."); }
        return header;
    }

    private static PdfPackageIdentity Parse(byte[] header, ProtectedPackageKind kind)
    {
        if (!header.AsSpan(0, 8).SequenceEqual(Signature(kind)))
            throw new InvalidDataException(kind == ProtectedPackageKind.StaticWeb
                ? "Not a protected web bundle." : "Not a protected PDF package.");
        var length = BinaryPrimitives.ReadInt64BigEndian(header.AsSpan(40));
        if (length < 0 || length > MaximumPlaintextBytes ||
            BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(48)) != ChunkBytes ||
            BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(60)) != 0)
            throw new InvalidDataException("Unsupported protected package header.");
        return new PdfPackageIdentity(new Guid(header.AsSpan(8, 16), bigEndian: true),
            new Guid(header.AsSpan(24, 16), bigEndian: true), length);
    }

    /// <summary>The 8-byte nonce prefix from the header followed by the big-endian chunk index.</summary>
    private static void Nonce(byte[] header, int index, byte[] nonce)
    {
        header.AsSpan(52, 8).CopyTo(nonce);
        BinaryPrimitives.WriteInt32BigEndian(nonce.AsSpan(8), index);
    }
}

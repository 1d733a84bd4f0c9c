using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Seals and opens a DorviNor backup.
///
/// A normal backup is a zip archive. A sealed one is this file: "WVBK", a version
/// byte, the length of a small JSON header written in the clear, the header, a
/// random 16-byte salt and an 8-byte nonce prefix, then the archive cut into
/// 1 MiB chunks, each sealed with AES-256-GCM. The key is derived with HKDF from
/// the salt and a built-in key, kept as two halves that are XORed together at
/// runtime. Every chunk is bound to the file's lead, header, salt and nonce prefix,
/// to its position and to whether it is the last one, so an edited, reordered or
/// shortened file stops at the 16-byte authentication tag.
/// </summary>
public static class BackupSeal
{
    public const string Extension = ".wvbak";

    /// <summary>Shown when a sealed backup is damaged, edited or sealed under another key.</summary>
    public const string DamagedMessage =
        "This backup was changed or is damaged — DorviNor can't restore it.";

    private static readonly byte[] Magic = "WVBK"u8.ToArray();
    /// <summary>
    /// Files with any other version byte are refused by ReadLead.
    /// </summary>
    private const byte Version = 1;

    /// <summary>
    /// Open requires every chunk but the last to be exactly this size, so both sides share it.
    /// </summary>
    private const int ChunkSize = 1 << 20;
    private const int TagSize = 16;
    private const int MaxHeader = 65_536;

    // Two halves of the key, each on its own line.
    private static readonly byte[] PartA =
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    };

    private static readonly byte[] PartB =
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    };

    /// <summary>Thrown when a sealed file is damaged or was sealed under another key.</summary>
    public sealed class DamagedException(string message) : Exception(message);

    /// <summary>
    /// The per-file salt gives each backup its own key. Changing either half or the info string
    /// leaves existing backups unopenable.
    /// </summary>
    private static byte[] FileKey(byte[] salt)
    {
        var key = new byte[PartA.Length];
        try
        {
            for (var i = 0; i < key.Length; i++) key[i] = (byte)(PartA[i] ^ PartB[i]);
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32, salt, "DorviNor backup v1"u8.ToArray());
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Seal a finished backup zip into <paramref name="targetPath"/>, with
    /// <paramref name="header"/> written in the clear as JSON.</summary>
    public static void Seal(string zipPath, string targetPath, object header)
    {
        var headerBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(header));
        // Checked before anything is written; ReadLead enforces the same limit.
        if (headerBytes.Length > MaxHeader) throw new InvalidOperationException("Backup header too big.");

        byte[] salt = RandomNumberGenerator.GetBytes(16);
        // The prefix plus a 4-byte chunk counter makes the 12-byte GCM nonce.
        byte[] noncePrefix = RandomNumberGenerator.GetBytes(8);
        byte[] key = FileKey(salt);
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            using var input = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);

            // The lead is 4 magic + 1 version + 4 length = 9 bytes.
            var lead = new byte[Magic.Length + 1 + 4];
            Magic.CopyTo(lead, 0);
            lead[Magic.Length] = Version;
            BinaryPrimitives.WriteInt32LittleEndian(lead.AsSpan(Magic.Length + 1), headerBytes.Length);
            output.Write(lead);
            output.Write(headerBytes);
            output.Write(salt);
            output.Write(noncePrefix);

            // The hash covers everything before the chunks, so any change to the clear header
            // fails every chunk.
            var fileHash = FileHash(lead, headerBytes, salt, noncePrefix);

            var plain = new byte[ChunkSize];
            var cipher = new byte[ChunkSize];
            var tag = new byte[TagSize];
            var lengthFrame = new byte[5];
            long index = 0;
            long remaining = input.Length;
            // A do-while writes one empty chunk marked last even for an empty zip, and Open needs
            // a last chunk to finish. For example, 2.5 MiB becomes 1 MiB, 1 MiB, then 0.5 MiB
            // marked last.
            do
            {
                int read = (int)Math.Min(ChunkSize, remaining);
                input.ReadExactly(plain, 0, read);
                remaining -= read;
                bool last = remaining == 0;

                gcm.Encrypt(Nonce(noncePrefix, index), plain.AsSpan(0, read), cipher.AsSpan(0, read),
                    tag, ChunkAad(fileHash, index, last, read));

                // Each chunk on disk is 5 + length + 16 bytes: flag, little-endian length,
                // ciphertext, tag.
                lengthFrame[0] = last ? (byte)1 : (byte)0;
                BinaryPrimitives.WriteInt32LittleEndian(lengthFrame.AsSpan(1), read);
                output.Write(lengthFrame);
                output.Write(cipher, 0, read);
                output.Write(tag);
                index++;
            } while (remaining > 0);

            output.Flush(flushToDisk: true);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Open a sealed file back into its zip, or throw <see cref="DamagedException"/>.</summary>
    public static void Open(string sealedPath, string targetZip)
    {
        using var input = new FileStream(sealedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var (lead, headerBytes) = ReadLead(input);

        var salt = new byte[16];
        var noncePrefix = new byte[8];
        ReadOrDamaged(input, salt);
        ReadOrDamaged(input, noncePrefix);
        var fileHash = FileHash(lead, headerBytes, salt, noncePrefix);
        var key = FileKey(salt);
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            using var output = new FileStream(targetZip, FileMode.Create, FileAccess.Write, FileShare.None);
            var plain = new byte[ChunkSize];
            var cipher = new byte[ChunkSize];
            var tag = new byte[TagSize];
            var lengthFrame = new byte[5];
            long index = 0;

            while (true)
            {
                ReadOrDamaged(input, lengthFrame);
                // Any flag besides 0 or 1 is damage.
                bool last = lengthFrame[0] switch { 0 => false, 1 => true, _ => throw new DamagedException(DamagedMessage) };
                int length = BinaryPrimitives.ReadInt32LittleEndian(lengthFrame.AsSpan(1));
                // Every chunk but the last is the full size; a cut-down one is a
                // file that has been shortened, which we treat the same as an edit.
                if (length < 0 || length > ChunkSize || (!last && length != ChunkSize))
                    throw new DamagedException(DamagedMessage);

                ReadOrDamaged(input, cipher.AsSpan(0, length));
                ReadOrDamaged(input, tag);
                try
                {
                    gcm.Decrypt(Nonce(noncePrefix, index), cipher.AsSpan(0, length), tag,
                        plain.AsSpan(0, length), ChunkAad(fileHash, index, last, length));
                }
                catch (CryptographicException)
                {
                    // Earlier chunks may already be in targetZip when this is thrown.
                    throw new DamagedException(DamagedMessage);
                }
                output.Write(plain, 0, length);
                index++;
                if (last) break;
            }

            // Bytes after the last chunk count as damage.
            if (input.ReadByte() != -1) throw new DamagedException(DamagedMessage);
            output.Flush(flushToDisk: true);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Read the clear header of a sealed file; null when it isn't one.</summary>
    public static JsonDocument? ReadHeader(string sealedPath)
    {
        try
        {
            using var input = new FileStream(sealedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // No key is needed; any failure, including a damaged lead, gives null.
            return JsonDocument.Parse(ReadLead(input).HeaderBytes);
        }
        catch { return null; }
    }

    /// <summary>True when the file starts like a sealed backup.</summary>
    public static bool LooksSealed(string path)
    {
        try
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var buffer = new byte[Magic.Length];
            // Only the magic is checked here, not the version.
            return input.Read(buffer) == Magic.Length && buffer.AsSpan().SequenceEqual(Magic);
        }
        catch { return false; }
    }

    /// <summary>Reads the magic, version, header length and clear header; a foreign,
    /// newer or too-short file raises DamagedException.</summary>
    private static (byte[] Lead, byte[] HeaderBytes) ReadLead(Stream input)
    {
        var lead = new byte[Magic.Length + 1 + 4];
        ReadOrDamaged(input, lead);
        if (!lead.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new DamagedException("This is not a DorviNor backup file.");
        if (lead[Magic.Length] != Version)
            throw new DamagedException("This backup was made by a newer DorviNor. Update DorviNor first.");
        var headerLength = BinaryPrimitives.ReadInt32LittleEndian(lead.AsSpan(Magic.Length + 1));
        if (headerLength <= 0 || headerLength > MaxHeader) throw new DamagedException(DamagedMessage);
        var headerBytes = new byte[headerLength];
        ReadOrDamaged(input, headerBytes);
        return (lead, headerBytes);
    }

    private static void ReadOrDamaged(Stream input, Span<byte> buffer)
    {
        try { input.ReadExactly(buffer); }
        catch (EndOfStreamException) { throw new DamagedException(DamagedMessage); }
    }

    private static byte[] FileHash(byte[] lead, byte[] header, byte[] salt, byte[] noncePrefix)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(lead);
        hash.AppendData(header);
        hash.AppendData(salt);
        hash.AppendData(noncePrefix);
        return hash.GetHashAndReset();
    }

    private static byte[] Nonce(byte[] prefix, long index)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        // The checked cast throws past uint.MaxValue chunks, which at 1 MiB each is about 4 PiB.
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), checked((uint)index));
        return nonce;
    }

    /// <summary>The chunk's number, the file it belongs to, and whether it is the
    /// last — so chunks cannot be swapped around or stopped early.</summary>
    private static byte[] ChunkAad(byte[] fileHash, long index, bool last, int length)
    {
        // That is 32 + 8 + 1 + 4 = 45 bytes.
        var aad = new byte[fileHash.Length + 8 + 1 + 4];
        fileHash.CopyTo(aad, 0);
        // The AAD uses big-endian while the frame uses little-endian; Seal and Open must match.
        BinaryPrimitives.WriteInt64BigEndian(aad.AsSpan(fileHash.Length), index);
        aad[fileHash.Length + 8] = last ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32BigEndian(aad.AsSpan(fileHash.Length + 9), length);
        return aad;
    }
}

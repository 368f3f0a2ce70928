using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using CharitySync.Data;

namespace CharitySync.Services;

/// <summary>
/// Seals a verified database backup and the key that opens it under a recovery password
/// (PBKDF2-SHA256 and AES-256-GCM), so the package can be restored on another installation.
/// Layout: magic, salt, nonce, tag, then the sealed payload
/// (key length, key, app version length, app version, database bytes).
/// </summary>
internal static class PortableRecoveryPackageCodec
{
    private static readonly byte[] Magic = "CSRECOV1"u8.ToArray();
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int Iterations = 600_000;
    private const int HeaderSize = 8 + SaltSize + NonceSize + TagSize;

    internal static void ValidateRecoveryPassword(string? recoveryPassword)
    {
        // The same 12 to 256 character rule the password dialog shows.
        if (recoveryPassword is null || recoveryPassword.Length is < 12 or > 256)
            throw new ArgumentException("The recovery password must be 12 to 256 characters.", nameof(recoveryPassword));
    }

    internal static void Create(string packagePath, string backupPath, string key, string recoveryPassword, string appVersion, CancellationToken cancellationToken)
    {
        ValidateRecoveryPassword(recoveryPassword);
        cancellationToken.ThrowIfCancellationRequested();
        var database = File.ReadAllBytes(backupPath);
        var keyBytes = Encoding.UTF8.GetBytes(key);
        var versionBytes = Encoding.UTF8.GetBytes(appVersion ?? string.Empty);
        var payload = new byte[4 + keyBytes.Length + 4 + versionBytes.Length + database.Length];
        var offset = WriteBlock(payload, 0, keyBytes);
        offset = WriteBlock(payload, offset, versionBytes);
        database.CopyTo(payload, offset);

        var package = new byte[HeaderSize + payload.Length];
        Magic.CopyTo(package, 0);
        var salt = package.AsSpan(8, SaltSize);
        var nonce = package.AsSpan(8 + SaltSize, NonceSize);
        RandomNumberGenerator.Fill(salt);
        RandomNumberGenerator.Fill(nonce);
        var sealingKey = DeriveKey(recoveryPassword, salt);
        try
        {
            using var aes = new AesGcm(sealingKey, TagSize);
            aes.Encrypt(nonce, payload, package.AsSpan(HeaderSize), package.AsSpan(8 + SaltSize + NonceSize, TagSize), Magic);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sealingKey);
            CryptographicOperations.ZeroMemory(payload);
        }

        cancellationToken.ThrowIfCancellationRequested();
        File.WriteAllBytes(packagePath, package);
    }

    internal static void Import(string packagePath, string importedPath, string currentKey, string recoveryPassword, CancellationToken cancellationToken)
    {
        ValidateRecoveryPassword(recoveryPassword);
        var package = File.ReadAllBytes(packagePath);
        if (package.Length < HeaderSize + 8 || !package.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException("The file is not a CharitySync recovery package.");

        var payload = new byte[package.Length - HeaderSize];
        var sealingKey = DeriveKey(recoveryPassword, package.AsSpan(8, SaltSize));
        try
        {
            using var aes = new AesGcm(sealingKey, TagSize);
            aes.Decrypt(package.AsSpan(8 + SaltSize, NonceSize), package.AsSpan(HeaderSize), package.AsSpan(8 + SaltSize + NonceSize, TagSize), payload, Magic);
        }
        catch (AuthenticationTagMismatchException ex)
        {
            throw new InvalidDataException("The recovery password is incorrect, or the package is damaged.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sealingKey);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (keyBytes, offset) = ReadBlock(payload, 0);
            var (_, databaseOffset) = ReadBlock(payload, offset);
            var packageKey = Encoding.UTF8.GetString(keyBytes);
            using (var output = new FileStream(importedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                output.Write(payload, databaseOffset, payload.Length - databaseOffset);

            // The imported copy is moved onto this installation's key, so it can be restored here.
            if (!string.Equals(packageKey, currentKey, StringComparison.Ordinal)
                && !DatabaseSecurityOptions.TryRekeyDatabase(importedPath, packageKey, currentKey))
                throw new InvalidDataException("The recovery package database could not be opened.");
            if (!DatabaseSecurityOptions.CanOpenDatabase(importedPath, currentKey))
                throw new InvalidDataException("The recovery package database failed its integrity check.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private static byte[] DeriveKey(string recoveryPassword, ReadOnlySpan<byte> salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(recoveryPassword), salt, Iterations, HashAlgorithmName.SHA256, 32);

    private static int WriteBlock(byte[] target, int offset, byte[] block)
    {
        BinaryPrimitives.WriteInt32LittleEndian(target.AsSpan(offset, 4), block.Length);
        block.CopyTo(target, offset + 4);
        return offset + 4 + block.Length;
    }

    private static (byte[] Block, int Next) ReadBlock(byte[] source, int offset)
    {
        var length = offset + 4 <= source.Length ? BinaryPrimitives.ReadInt32LittleEndian(source.AsSpan(offset, 4)) : -1;
        if (length < 0 || offset + 4 + length > source.Length)
            throw new InvalidDataException("The recovery package is damaged.");
        return (source.AsSpan(offset + 4, length).ToArray(), offset + 4 + length);
    }
}

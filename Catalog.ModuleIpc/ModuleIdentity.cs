using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Catalog.Dashboard;
using System.Security.Cryptography;

namespace Catalog.ModuleIpc;

public sealed class ModuleIdentity
{
    private readonly string _path;
    private readonly CatalogLogger _log;
    private byte[] _privateSeed;
    private byte[] _publicKey;

    private const int SeedLen = 32;
    private const int PubLen = 32;

    private ModuleIdentity(string path, CatalogLogger log, byte[] privateSeed, byte[] publicKey)
    {
        _path = path;
        _log = log;
        _privateSeed = privateSeed;
        _publicKey = publicKey;
    }

    public string PublicKeyBase64 => Convert.ToBase64String(_publicKey);
    public ReadOnlySpan<byte> PublicKeyBytes => _publicKey;

    /// <summary>
    /// Sign with the process's Ed25519 private key. Returns base64 of the 64-byte signature.
    /// </summary>
    public string SignBase64(ReadOnlySpan<byte> payload)
    {
        var signer = new Ed25519Signer();
        var priv = new Ed25519PrivateKeyParameters(_privateSeed, 0);
        signer.Init(true, priv);
        // Ed25519Signer takes a byte[] – this copies the span once. Acceptable for the
        // small canonical payloads we sign on every request.
        signer.BlockUpdate(payload.ToArray(), 0, payload.Length);
        byte[] sig = signer.GenerateSignature();
        return Convert.ToBase64String(sig);
    }

    /// <summary>
    /// Load an existing identity from <paramref name="path"/>, or create a fresh one and
    /// atomically write it with owner-only permissions.
    ///
    /// Throws <see cref="InvalidDataException"/> on a corrupted or mis-sized file.
    /// </summary>
    public static ModuleIdentity LoadOrCreate(string path, CatalogLogger log)
    {
        if (File.Exists(path))
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length != SeedLen + PubLen)
                throw new InvalidDataException(
                    $"module-id file at {path} has unexpected length {bytes.Length}");

            byte[] seed = bytes.AsSpan(0, SeedLen).ToArray();
            byte[] pub  = bytes.AsSpan(SeedLen, PubLen).ToArray();

            // Sanity-check that the stored pub matches the seed. Cheap and catches a
            // corrupted file before we start signing.
            var derivedPriv = new Ed25519PrivateKeyParameters(seed, 0);
            byte[] derivedPub = derivedPriv.GeneratePublicKey().GetEncoded();
            if (!derivedPub.AsSpan().SequenceEqual(pub))
                throw new InvalidDataException($"module-id pub does not match seed — refusing to load");

            log.Info($"Module identity loaded from {path}");
            return new ModuleIdentity(path, log, seed, pub);
        }

        // Create.
        byte[] newSeed = RandomNumberGenerator.GetBytes(SeedLen);
        byte[] newPub;
        try
        {
            var priv = new Ed25519PrivateKeyParameters(newSeed, 0);
            var pub = priv.GeneratePublicKey();
            newPub = pub.GetEncoded();
            byte[] combined = new byte[SeedLen + PubLen];
            Buffer.BlockCopy(newSeed, 0, combined, 0, SeedLen);
            Buffer.BlockCopy(newPub, 0, combined, SeedLen, PubLen);
            try
            {
                AtomicWriteWithStrictPerms(path, combined);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(combined);
            }
            log.Info($"Module identity created at {path}");
            return new ModuleIdentity(path, log, newSeed, newPub);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(newSeed);
            throw;
        }
    }

    private static void AtomicWriteWithStrictPerms(string path, byte[] bytes)
    {
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        string tempPath = path + ".tmp";

        // 0600 on POSIX from the moment the temp file is created, so the seed is never
        // readable by others, whatever the process umask.
        using (var fs = new FileStream(tempPath, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
            UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
        }))
        {
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(flushToDisk: true);
        }

        // A temp file left over from an earlier run keeps its own mode: narrow it to 0600
        // before the rename.
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                File.SetUnixFileMode(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch
            {
                // Best-effort; if it fails the rename still proceeds with the mode the file
                // was created with.
            }
        }
        // On Windows the file inherits the parent directory's ACL.

        // Atomic move on the same filesystem.
        if (OperatingSystem.IsWindows())
        {
            // Use Replace if the target exists; else Move.
            if (File.Exists(path))
                File.Replace(tempPath, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
            else
                File.Move(tempPath, path);
        }
        else
        {
            File.Move(tempPath, path, overwrite: true);
        }
    }

    public void Zeroize()
    {
        CryptographicOperations.ZeroMemory(_privateSeed);
        CryptographicOperations.ZeroMemory(_publicKey);
        _privateSeed = Array.Empty<byte>();
        _publicKey = Array.Empty<byte>();
    }
}

using System.IO;
using System.Security.Cryptography;

namespace RemoteAgent;

/// <summary>
/// Identidade persistente do dispositivo: par de chaves ECDSA P-256 protegido por DPAPI
/// no perfil do usuário. A chave privada nunca fica em claro no disco.
/// </summary>
internal sealed class DeviceIdentity : IDisposable
{
    /// <summary>
    /// Same folder that Diagnostics lists as the runtime folder.
    /// </summary>
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorteRelRemote");
    private static readonly string BlobPath = Path.Combine(Dir, "identity.bin");

    public Guid DeviceId { get; }
    private readonly ECDsa _key;

    private DeviceIdentity(Guid deviceId, ECDsa key) { DeviceId = deviceId; _key = key; }

    public byte[] ExportPublicKey() => _key.ExportSubjectPublicKeyInfo();
    /// <summary>
    /// The signature is ECDSA over a SHA-256 digest of the nonce, in the .NET default IEEE P1363
    /// format (r||s, 64 bytes for P-256).
    /// </summary>
    public byte[] SignNonce(byte[] nonce) => _key.SignData(nonce, HashAlgorithmName.SHA256);

    /// <summary>Devolve null se não houver identidade salva ou se ela não puder ser lida.</summary>
    public static DeviceIdentity? TryLoad()
    {
        try
        {
            if (!File.Exists(BlobPath)) return null;
            // Blob layout: a 16-byte device GUID, then the PKCS#8 private key. DPAPI CurrentUser
            // means only this Windows user can decrypt it.
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(BlobPath), null, DataProtectionScope.CurrentUser);
            var id = new Guid(decrypted.AsSpan(0, 16));
            var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(decrypted.AsSpan(16), out _);
            // Wipes the plaintext key bytes once they have been imported. If an exception occurs
            // before this line, the buffer is not wiped.
            CryptographicOperations.ZeroMemory(decrypted);
            return new DeviceIdentity(id, ecdsa);
        }
        catch { return null; }
    }

    public static ECDsa CreateKeyPair() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static DeviceIdentity Persist(Guid deviceId, ECDsa key)
    {
        Directory.CreateDirectory(Dir);
        var pkcs8 = key.ExportPkcs8PrivateKey();
        // Same layout that TryLoad reads back: 16 bytes of GUID followed by PKCS#8.
        var buffer = new byte[16 + pkcs8.Length];
        deviceId.TryWriteBytes(buffer.AsSpan(0, 16));
        pkcs8.CopyTo(buffer.AsSpan(16));
        try
        {
            var encrypted = ProtectedData.Protect(buffer, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(BlobPath, encrypted);
        }
        finally
        {
            // The plaintext copies are wiped even if Protect or the file write fails.
            CryptographicOperations.ZeroMemory(buffer);
            CryptographicOperations.ZeroMemory(pkcs8);
        }
        // The caller's key is used, not disposed: the returned identity takes it over.
        return new DeviceIdentity(deviceId, key);
    }

    public void Dispose() => _key.Dispose();
}

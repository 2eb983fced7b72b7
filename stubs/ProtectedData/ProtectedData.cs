// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI), which does not exist off
// Windows. It PROTECTS NOTHING: the bytes are kept as given. It is compiled into the program only when
// the program is not built on Windows; on Windows the real package is used.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => [.. userData];

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => [.. encryptedData];
}

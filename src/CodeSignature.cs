using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace RemoteAgent;

/// <summary>
/// Confere a assinatura Authenticode do executável baixado antes de rodá-lo.
/// </summary>
internal static class CodeSignature
{
    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2, the generic Authenticode policy provider that
    /// WinVerifyTrust applies to the file.
    /// </summary>
    private static readonly Guid ActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    // wintrust.h
    private const uint UiNone = 2;                // WTD_UI_NONE
    private const uint ChoiceFile = 1;            // WTD_CHOICE_FILE
    private const uint StateActionVerify = 1;     // WTD_STATEACTION_VERIFY
    private const uint StateActionClose = 2;      // WTD_STATEACTION_CLOSE
    private const uint RevogacaoNenhuma = 0;      // WTD_REVOKE_NONE
    private const uint RevogacaoCadeiaInteira = 1; // WTD_REVOKE_WHOLECHAIN
    private const uint Safer = 0x00000100;        // WTD_SAFER_FLAG

    // HRESULTs de WinVerifyTrust.
    private const int TrustEBadDigest = unchecked((int)0x80096010);            // TRUST_E_BAD_DIGEST
    private const int TrustENosignature = unchecked((int)0x800B0100);          // TRUST_E_NOSIGNATURE
    private const int CertEUntrustedroot = unchecked((int)0x800B0109);         // CERT_E_UNTRUSTEDROOT
    private const int CertEExpired = unchecked((int)0x800B0101);               // CERT_E_EXPIRED
    private const int CertERevoked = unchecked((int)0x800B010C);               // CERT_E_REVOKED
    private const int TrustEExplicitDistrust = unchecked((int)0x800B0111);     // TRUST_E_EXPLICIT_DISTRUST
    private const int TrustESubjectNotTrusted = unchecked((int)0x800B0004);    // TRUST_E_SUBJECT_NOT_TRUSTED
    private const int CertERevocationFailure = unchecked((int)0x800B010E);     // CERT_E_REVOCATION_FAILURE
    private const int CryptERevocationOffline = unchecked((int)0x80092013);    // CRYPT_E_REVOCATION_OFFLINE
    private const int CryptENoRevocationCheck = unchecked((int)0x80092012);    // CRYPT_E_NO_REVOCATION_CHECK

    /// <summary>
    /// Confere se o arquivo tem assinatura Authenticode válida, confiável nesta
    /// máquina, feita por um certificado com o <see cref="AgentConfig.PublisherSubject"/>.
    /// </summary>
    public static Resultado Verificar(string caminho)
    {
        // Sem editor configurado não há o que conferir: a comparação com um
        // texto vazio sempre passaria.
        if (string.IsNullOrWhiteSpace(AgentConfig.PublisherSubject))
            return new Resultado(false, "esta versão foi compilada sem editor configurado, então não se atualiza sozinha", null);

        if (!File.Exists(caminho))
            return new Resultado(false, "o arquivo baixado não está onde deveria", null);

        // Trust is settled before the signer's name is read, so a name taken from an invalid or
        // untrusted signature is never compared.
        var (okTrust, motivoTrust) = VerificarAssinatura(caminho);
        if (!okTrust)
            return new Resultado(false, motivoTrust, null);

        string editor;
        try
        {
            // Takes the signer certificate embedded in the file. It throws if the file has no
            // signature, which the catch turns into a refusal.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(caminho));
            editor = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        }
        catch (Exception err)
        {
            return new Resultado(false, $"não foi possível ler quem assinou o arquivo ({err.Message})", null);
        }

        // The whole signer name must equal PublisherSubject (case is ignored): a name that only
        // contains it is another publisher.
        if (!string.Equals(editor, AgentConfig.PublisherSubject, StringComparison.OrdinalIgnoreCase))
            return new Resultado(false, $"o arquivo está assinado por \"{editor}\", e não por \"{AgentConfig.PublisherSubject}\"", editor);

        return new Resultado(true, "assinatura conferida", editor);
    }

    /// <summary>
    /// Returns Ok true only when WinVerifyTrust returns 0 (S_OK). Every other HRESULT maps to a
    /// reason text for the user.
    /// </summary>
    private static (bool Ok, string Motivo) VerificarAssinatura(string caminho)
    {
        // Primeiro confere a revogação em toda a cadeia.
        int hr = Chamar(caminho, RevogacaoCadeiaInteira);

        // Se a revogação não pôde ser consultada, refaz a verificação sem ela.
        bool revogacaoIndisponivel =
            hr == CryptERevocationOffline ||
            hr == CryptENoRevocationCheck ||
            hr == CertERevocationFailure;

        // Only the three "could not check revocation" codes trigger the retry. A definite
        // CERT_E_REVOKED is never retried and stays a refusal.
        if (revogacaoIndisponivel)
        {
            hr = Chamar(caminho, RevogacaoNenhuma);
            // The success message records that revocation went unchecked, so the weaker result
            // stays visible to the caller.
            if (hr == 0)
                return (true, "assinatura válida (não foi possível consultar a revogação)");
        }

        if (hr == 0)
            return (true, "assinatura válida");

        // Causas distintas pedem respostas distintas.
        return hr switch
        {
            TrustEBadDigest => (false, "o arquivo baixado foi alterado depois de assinado"),
            TrustENosignature => (false, "o arquivo baixado não está assinado"),
            CertERevoked => (false, "o certificado de quem assinou foi revogado"),
            CertEExpired => (false, "o certificado de quem assinou está vencido"),
            TrustEExplicitDistrust => (false, "a assinatura deste arquivo está marcada como não confiável nesta máquina"),
            TrustESubjectNotTrusted or CertEUntrustedroot => (false, "a assinatura não encadeia até uma autoridade confiável nesta máquina"),
            _ => (false, $"a assinatura não pôde ser validada (código 0x{hr:X8})"),
        };
    }

    /// <summary>
    /// Runs one VERIFY and CLOSE pair with the given revocation mode and returns the VERIFY
    /// HRESULT. Any managed exception becomes E_FAIL, so callers always get a failure code, never
    /// an exception.
    /// </summary>
    private static int Chamar(string caminho, uint revogacao)
    {
        var guid = ActionGenericVerifyV2;

        var fileInfo = new WintrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            pcwszFilePath = caminho,
        };
        // Unmanaged copies of the structs are needed because WintrustData refers to the file info
        // through a raw pointer.
        nint pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        nint pData = nint.Zero;

        try
        {
            // fDeleteOld is false because the block is fresh and holds no old string to free.
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);

            var data = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = UiNone,
                fdwRevocationChecks = revogacao,
                dwUnionChoice = ChoiceFile,
                pFile = pFileInfo,
                dwStateAction = StateActionVerify,
                dwProvFlags = Safer,
            };
            pData = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustData>());
            Marshal.StructureToPtr(data, pData, false);

            // A null hwnd together with WTD_UI_NONE keeps the check silent, with no dialogs.
            int hr = WinVerifyTrust(nint.Zero, ref guid, pData);

            // CLOSE solta os handles que VERIFY abre.
            var close = Marshal.PtrToStructure<WintrustData>(pData);
            // VERIFY wrote hWVTStateData into the block. It is read back so that CLOSE receives
            // the same state handle.
            close.dwStateAction = StateActionClose;
            // WintrustData holds no string, so fDeleteOld frees nothing here; the path string
            // marshalled into pFileInfo is freed in finally.
            Marshal.StructureToPtr(close, pData, true);
            WinVerifyTrust(nint.Zero, ref guid, pData);

            return hr;
        }
        catch (Exception)
        {
            // Also returned if marshalling fails. Callers treat it as an unknown failure.
            return unchecked((int)0x80004005); // E_FAIL
        }
        finally
        {
            if (pData != nint.Zero)
                Marshal.FreeHGlobal(pData);
            // pFileInfo is allocated before the try, so it is always valid here. pData may still
            // be zero if the failure came earlier.
            Marshal.DestroyStructure<WintrustFileInfo>(pFileInfo);
            Marshal.FreeHGlobal(pFileInfo);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, nint pWVTData);

    public sealed record Resultado(bool Confiavel, string Motivo, string? Titular);

    // Layout fiel ao wintrust.h.
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustFileInfo
    {
        /// <summary>
        /// Must hold the size of this struct, so WinVerifyTrust can tell which layout version it
        /// was given.
        /// </summary>
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        /// <summary>
        /// Written by VERIFY and needed by CLOSE to release its state.
        /// </summary>
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }
}

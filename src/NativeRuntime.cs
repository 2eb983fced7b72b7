using System.Reflection;

namespace RemoteAgent;

/// <summary>
/// Dlls nativas embutidas no executavel (o runtime do Visual C++ sob "native/", o FFmpeg sob
/// "ffmpeg/"), gravadas em disco pra serem carregadas de la.
/// </summary>
static class NativeRuntime
{
    const string Prefixo = "native/";

    /// <summary>Grava em dir as dlls do runtime nativo embutidas no executavel.</summary>
    public static void ExtractInto(string dir)
    {
        var assembly = Assembly.GetExecutingAssembly();
        foreach (var nome in assembly.GetManifestResourceNames().Where(n => n.StartsWith(Prefixo, StringComparison.OrdinalIgnoreCase)))
            WriteFromResource(assembly, nome, Path.Combine(dir, nome[Prefixo.Length..]));
    }

    /// <summary>
    /// Grava o recurso em path. Um arquivo que ja confere com a copia do executavel fica como esta; um
    /// que difere e reescrito. False quando difere e nao pode ser reescrito (em uso, sem permissao).
    /// </summary>
    public static bool WriteFromResource(Assembly assembly, string resourceName, string path)
    {
        using var recurso = assembly.GetManifestResourceStream(resourceName)!;
        var bytes = new byte[recurso.Length];
        recurso.ReadExactly(bytes);
        try
        {
            if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) return true;
            File.WriteAllBytes(path, bytes);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

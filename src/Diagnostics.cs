using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteAgent;

/// <summary>Monta o pacote de diagnóstico do agente.</summary>
internal static class Diagnostics
{
    /// <summary>
    /// identity may be null (the device is not yet enrolled). Each reading is wrapped in Safe, so
    /// one failing probe does not stop the report.
    /// </summary>
    public static async Task<string> CollectAsync(string baseUrl, DeviceIdentity? identity, string log)
    {
        var sb = new StringBuilder();
        // Pads the key to 22 characters so the values line up in a column.
        void Row(string key, object value) => sb.AppendLine($"{key,-22}: {value}");

        sb.AppendLine("=== DIAGNÓSTICO DO AGENTE ===");
        Row("Data/hora", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        Row("Versão do agente", AgentConfig.Version);
        Row("Servidor", baseUrl);

        sb.AppendLine();
        sb.AppendLine("--- Máquina ---");
        Row("Windows", RuntimeInformation.OSDescription);
        Row("Build", Environment.OSVersion.Version);
        Row("SO 64 bits", Environment.Is64BitOperatingSystem);
        Row("Processo", $"{RuntimeInformation.ProcessArchitecture} ({(Environment.Is64BitProcess ? "64" : "32")} bits)");
        Row(".NET", RuntimeInformation.FrameworkDescription);
        Row("Máquina/usuário", Safe(() => Environment.MachineName + "\\" + Environment.UserName));
        Row("Tela primária", Safe(() => $"{System.Windows.SystemParameters.PrimaryScreenWidth:0}x{System.Windows.SystemParameters.PrimaryScreenHeight:0}"));

        sb.AppendLine();
        sb.AppendLine("--- Identidade ---");
        Row("Dispositivo cadastrado", identity is not null);
        Row("Device ID", identity?.DeviceId.ToString() ?? "(não cadastrado)");

        sb.AppendLine();
        sb.AppendLine("--- Componentes nativos ---");
        foreach (var name in new[] { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" })
            Row("  " + name, IsModuleLoaded(name) ? "carregado" : "NÃO carregado");
        var runtimeDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorteRelRemote");
        // Lists the subfolder names inside the agent data folder (the same folder as the identity
        // blob).
        Row("Pasta de runtime", Safe(() => Directory.Exists(runtimeDir) ? string.Join(", ", Directory.GetDirectories(runtimeDir).Select(Path.GetFileName)) : "(não existe)"));

        sb.AppendLine();
        sb.AppendLine("--- Rede ---");
        Row("Proxy configurado", Safe(() => DescribeProxy(baseUrl)));
        sb.AppendLine(await ProbeAsync(baseUrl, "/", "HTTPS (portal)").ConfigureAwait(false));
        // Without a token, the hub negotiate endpoint should answer 401. A 401 here therefore
        // shows the hub is reachable.
        sb.AppendLine(await ProbeAsync(baseUrl, "/hub/signaling/negotiate", "Hub (espera 401)").ConfigureAwait(false));

        sb.AppendLine();
        sb.AppendLine("--- Log da sessão ---");
        sb.AppendLine(string.IsNullOrWhiteSpace(log) ? "(vazio)" : log);
        return sb.ToString();
    }

    private static async Task<string> ProbeAsync(string baseUrl, string path, string label)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // A short timeout keeps an unreachable host from stalling the report. A timeout shows
            // up as a failed row, not an exception.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var resp = await http.GetAsync(new Uri(new Uri(baseUrl), path)).ConfigureAwait(false);
            return $"{label,-22}: HTTP {(int)resp.StatusCode} em {sw.ElapsedMilliseconds} ms";
        }
        catch (Exception ex)
        {
            // Exceptions em cadeia: a causa real costuma estar no InnerException.
            while (ex.InnerException is not null) ex = ex.InnerException;
            return $"{label,-22}: FALHOU em {sw.ElapsedMilliseconds} ms — {ex.GetType().Name}: {ex.Message}";
        }
    }

    /// <summary>Diz se o HttpClient usa proxy para chegar ao servidor.</summary>
    private static string DescribeProxy(string baseUrl)
    {
        var proxy = HttpClient.DefaultProxy;
        var target = new Uri(baseUrl);
        // The proxy is reported for the portal's own URL, since bypass rules can differ per host.
        if (proxy.IsBypassed(target)) return "não (conexão direta)";
        var p = proxy.GetProxy(target);
        return p is null ? "não (conexão direta)" : $"sim → {p}";
    }

    private static bool IsModuleLoaded(string moduleName)
    {
        try
        {
            // Reading the module list can throw. In that case the module is reported as not
            // loaded.
            foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
                if (string.Equals(m.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }

    private static string Safe(Func<string> f) { try { return f(); } catch (Exception ex) { return $"(não foi possível ler: {ex.Message})"; } }
    /// <summary>
    /// Used for non-string values such as bool and Version, which are turned into text with
    /// ToString.
    /// </summary>
    private static string Safe(Func<object> f) { try { return f().ToString() ?? string.Empty; } catch (Exception ex) { return $"(não foi possível ler: {ex.Message})"; } }
}

namespace RemoteAgent;

/// <summary>
/// Instalacao numa pasta fixa que se copia a si mesmo.
///
/// O executavel e autossuficiente, entao rodar e instalar sao a mesma coisa: ele se copia pra
/// pasta fixa e de la em diante sempre abre de la, atualizando a copia instalada quando o
/// executavel baixado e mais novo.
/// </summary>
static class Instalador
{
    /// <summary>Executavel na pasta fixa do programa instalado.</summary>
    public static string ExeInstalado => Path.Combine(AgentConfig.InstallDir, AgentConfig.ExeName);

    /// <summary>Marca da versao que esta instalada, lida sem rodar o exe de novo.</summary>
    private static string CarimboPath => Path.Combine(AgentConfig.InstallDir, "versao-instalada.txt");

    private static string CaminhoAtalho => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
        "Programs", AgentConfig.ShortcutName + ".lnk");

    /// <summary>O processo atual e o que esta instalado? (caso em que ele e o destino e nao deve se copiar)</summary>
    public static bool RodandoInstalado
    {
        // Compares full paths case-insensitively, since Windows paths ignore case; with no process
        // path this is false.
        get
        {
            var self = Environment.ProcessPath;
            return !string.IsNullOrEmpty(self)
                && string.Equals(Path.GetFullPath(self), Path.GetFullPath(ExeInstalado),
                    StringComparison.OrdinalIgnoreCase);
        }
    }

    public static bool JaInstalado => File.Exists(ExeInstalado);

    /// <summary>Quem decide o caminho: o .exe que esta rodando ou o que ja esta instalado.</summary>
    public static AcaoDeInstalacao QueFazer()
    {
        if (RodandoInstalado) return AcaoDeInstalacao.Nenhuma;     // ja e o instalado: segue pra conectar

        if (!JaInstalado) return AcaoDeInstalacao.Instalar;

        var instalada = VersaoInstalada();
        // A missing or empty stamp counts as out of date, so the installed copy is overwritten
        // instead of opened. The version of this executable, also written by Carimbar, is compared
        // with the stamp to choose between updating and opening the installed copy.
        if (instalada == null || Atualizador.EhMaisNova(AgentConfig.Version, instalada))  // este e mais novo (ou o instalado nao tem carimbo)
            return AcaoDeInstalacao.Instalar;                       // atualiza a copia instalada com ele

        return AcaoDeInstalacao.AbrirInstalada;                    // o instalado nao e mais velho: abre ele
    }

    /// <summary>Versao registrada no carimbo da instalacao, ou null se nao houver.</summary>
    public static string? VersaoInstalada()
    {
        try
        {
            // Without the installed exe, a stamp left behind means nothing, so it is ignored and
            // null is returned.
            if (!JaInstalado || !File.Exists(CarimboPath)) return null;
            var v = File.ReadAllText(CarimboPath).Trim();
            return v.Length == 0 ? null : v;
        }
        catch { return null; }
    }

    public static void Carimbar()
    {
        try
        {
            Directory.CreateDirectory(AgentConfig.InstallDir);
            // The same version QueFazer compares with the stamp, so an installed copy of this
            // version is opened, not reinstalled.
            File.WriteAllText(CarimboPath, AgentConfig.Version);
        }
        catch { }
    }

    /// <summary>
    /// Copia este executavel pra pasta fixa e cria o atalho. Retorna o caminho do destino rodavel.
    /// </summary>
    public static (string? path, string erro) Instalar()
    {
        var self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self))
            return (null, "não foi possível saber qual arquivo está em execução");

        try
        {
            Directory.CreateDirectory(AgentConfig.InstallDir);
            // Overwrite lets the same path serve both a first install and an update; this fails if
            // the installed copy is running and holds the file.
            File.Copy(self, ExeInstalado, overwrite: true);
            // The stamp is written only after the copy succeeds, so a failed copy never records
            // the new version.
            Carimbar();
            // CriarAtalho handles its own errors, so a missing shortcut never turns a good install
            // into an error.
            CriarAtalho();
            return (ExeInstalado, "instalado");
        }
        catch (Exception e)
        {
            return (null, e.Message);
        }
    }

    /// <summary>
    /// Atalho no Menu Iniciar, apontando pra copia instalada. Feito por COM (WScript.Shell) em vez
    /// de gravar o .lnk na mao, que e um formato binario cheio de campos.
    /// </summary>
    static void CriarAtalho()
    {
        try
        {
            var caminho = CaminhoAtalho;
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);

            var tipo = Type.GetTypeFromProgID("WScript.Shell");
            if (tipo == null) return;   // sem Shell Scripting no sistema: atalho e so conveniencia

            dynamic shell = Activator.CreateInstance(tipo)!;
            dynamic atalho = shell.CreateShortcut(caminho);
            atalho.TargetPath = ExeInstalado;
            atalho.WorkingDirectory = AgentConfig.InstallDir;
            atalho.Description = "Atendimento remoto NorteRel";
            atalho.Save();
        }
        catch { /* atalho nao instalado nao impede o programa de funcionar */ }
    }

    public static (bool ok, string erro) Desinstalar()
    {
        try
        {
            if (File.Exists(CaminhoAtalho)) File.Delete(CaminhoAtalho);
        }
        catch { }

        // Nao da pra apagar a propria pasta com ela aberta, nem parar o proprio processo antes
        // de responder o chamador. Agenda a remocao pra depois do programa sair.
        try
        {
            // The ping waits about three seconds so this process can exit and release the folder
            // before rd removes it; the result only means the command was started.
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe",
                $"/c ping -n 4 127.0.0.1 >nul & rd /s /q \"{AgentConfig.InstallDir}\"")
            { CreateNoWindow = true, UseShellExecute = false };
            System.Diagnostics.Process.Start(psi);
            return (true, "removido");
        }
        catch (Exception e)
        {
            return (false, e.Message);
        }
    }
}

/// <summary>O que o programa deve fazer no inicio, somando "estou na pasta certa" com "esta e a versao mais nova".</summary>
enum AcaoDeInstalacao
{
    /// <summary>Ja e a instalada: segue pra conectar.</summary>
    Nenhuma,
    /// <summary>Nao estava instalado, ou a instalada e mais velha que esta: copia e troca.</summary>
    Instalar,
    /// <summary>A instalada nao e mais velha que a que foi baixada: abre ela e esta encerra.</summary>
    AbrirInstalada,
}

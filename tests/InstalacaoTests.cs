/*
 * Checks how the installer decides between installing and opening the installed copy, how CalVer
 * versions compare, and how the code signature check answers when no publisher is configured. The
 * tests run without parallelism and share one temporary LocalApplicationData, so the first test
 * sees an empty install folder.
 */
namespace RemoteAgent.Tests;

public class InstalacaoTests
{
    [Fact]
    public void Primeira_execucao_instala_e_depois_a_versao_decide()
    {
        Assert.Equal(AcaoDeInstalacao.Instalar, Instalador.QueFazer());
        var (path, erro) = Instalador.Instalar();
        Assert.True(File.Exists(path), erro);
        Assert.Equal(AgentConfig.Version, Instalador.VersaoInstalada());
        Assert.Equal(AcaoDeInstalacao.AbrirInstalada, Instalador.QueFazer());

        // The test expects the earlier stamp to ask for an install and the later one to open the
        // installed copy. With no stamp, the program installs again.
        var carimbo = Path.Combine(AgentConfig.InstallDir, "versao-instalada.txt");
        File.WriteAllText(carimbo, "2026.10.30-r4");
        Assert.Equal(AcaoDeInstalacao.Instalar, Instalador.QueFazer());
        File.WriteAllText(carimbo, "2026.11.07-r2");
        Assert.Equal(AcaoDeInstalacao.AbrirInstalada, Instalador.QueFazer());
        File.Delete(carimbo);
        Assert.Equal(AcaoDeInstalacao.Instalar, Instalador.QueFazer());
    }

    [Fact]
    public void Versao_compara_a_data_e_depois_o_numero()
    {
        // Ler reads N as an int, so 10 > 9. Compared as text, "r10" would sort before "r9".
        Assert.True(Atualizador.EhMaisNova("2026.11.07-r10", "2026.11.07-r9"));
        // The date is compared first, so 12.01-r1 beats 11.30-r7 even though 1 < 7.
        Assert.True(Atualizador.EhMaisNova("2026.12.01-r1", "2026.11.30-r7"));
        // Equal versions compare to 0, and EhMaisNova asks for > 0.
        Assert.False(Atualizador.EhMaisNova("2026.11.07-r1", "2026.11.07-r1"));
    }

    [Fact]
    public void Sem_editor_configurado_a_assinatura_e_recusada()
    {
        var resultado = CodeSignature.Verificar(Environment.ProcessPath!);
        Assert.False(resultado.Confiavel);
        Assert.Contains("sem editor configurado", resultado.Motivo);
    }
}

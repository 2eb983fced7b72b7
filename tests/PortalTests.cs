using SIPSorceryMedia.Abstractions;

namespace RemoteAgent.Tests;

public class PortalTests(PortalLocal portal) : IClassFixture<PortalLocal>
{
    [Fact]
    public async Task Cadastro_guarda_a_identidade_e_o_token_vale_uma_vez()
    {
        // This consumes T1, and TryLoad then reads back the identity that enrollment just saved.
        using var identidade = await Program.CadastrarAsync(portal.BaseUrl, "T1");
        Assert.Equal(identidade.DeviceId, DeviceIdentity.TryLoad()!.DeviceId);

        // The server's TryRemove fails on the second use and answers BadRequest. The client is
        // expected to report that as this message.
        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => Program.CadastrarAsync(portal.BaseUrl, "T1"));
        Assert.StartsWith("Token inválido ou expirado", erro.Message);
    }

    [Fact]
    public async Task Autenticacao_devolve_token_e_canais()
    {
        (await Program.CadastrarAsync(portal.BaseUrl, "T2")).Dispose();
        using var identidade = DeviceIdentity.TryLoad()!;
        var (token, canais) = await new DeviceClient(portal.BaseUrl).AuthenticateAsync(identidade);
        Assert.NotEmpty(token);
        Assert.Equal(["suporte"], canais);
    }

    [Fact]
    public async Task Dispositivo_desconhecido_nao_e_autorizado()
    {
        // The Guid was never enrolled, so the challenge step finds no key and answers
        // Unauthorized.
        using var identidade = DeviceIdentity.Persist(Guid.NewGuid(), DeviceIdentity.CreateKeyPair());
        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => new DeviceClient(portal.BaseUrl).AuthenticateAsync(identidade));
        Assert.StartsWith("Dispositivo não autorizado", erro.Message);
    }

    [Fact]
    public async Task Pacote_de_diagnostico_chega_ao_portal_e_devolve_o_codigo()
    {
        using var identidade = DeviceIdentity.Persist(Guid.NewGuid(), DeviceIdentity.CreateKeyPair());
        var codigo = await Program.GerarDiagnosticoAsync(portal.BaseUrl, identidade, "linha do log da sessão");

        var relatorio = File.ReadAllText(Path.Combine(portal.Dados, $"diagnostico-{codigo}.txt"));
        Assert.Contains(identidade.DeviceId.ToString(), relatorio);
        // The portal probe hits "/" and gets the plain page with 200. The hub probe has no valid
        // token, so negotiate answers 401, which is the expected result.
        Assert.Matches(@"HTTPS \(portal\)\s*: HTTP 200", relatorio);
        Assert.Matches(@"Hub \(espera 401\)\s*: HTTP 401", relatorio);
        Assert.Contains("linha do log da sessão", relatorio);
    }

    [Fact]
    public async Task Diagnostico_sem_cadastro_e_sem_portal_diz_o_que_falta()
    {
        // Nothing listens on loopback port 1, so both probes fail. A null identity is reported as
        // not enrolled.
        var relatorio = await Diagnostics.CollectAsync("http://127.0.0.1:1", null, "");
        Assert.Contains("(não cadastrado)", relatorio);
        Assert.Matches(@"HTTPS \(portal\)\s*: FALHOU", relatorio);
        Assert.Matches(@"Hub \(espera 401\)\s*: FALHOU", relatorio);
    }

    [Fact]
    public async Task Sessao_de_tela_gravada_chega_em_ordem_ao_recorder()
    {
        using var identidade = DeviceIdentity.Persist(Guid.NewGuid(), DeviceIdentity.CreateKeyPair());
        var (fonte, gravador) = await Program.IniciarGravacaoAsync(portal.BaseUrl, identidade);
        // A 64×48 BGRA frame (12288 bytes) with alpha 255 in every fourth byte.
        var quadro = Enumerable.Range(0, 64 * 48 * 4).Select(i => (byte)(i % 4 == 3 ? 255 : i)).ToArray();
        fonte.ExternalVideoSourceRawSample(250, 64, 48, quadro, VideoPixelFormatsEnum.Bgra);
        fonte.ExternalVideoSourceRawSample(250, 64, 48, quadro, VideoPixelFormatsEnum.Bgra);
        gravador.SendChat("ana", "bom dia");
        // CloseVideo clears the started flag, so any later raw sample would send nothing.
        await fonte.CloseVideo();
        await gravador.DisposeAsync();

        // Other tests leave session files too. The test picks the one whose first line, the start
        // message, carries this device id.
        var sessao = Directory.GetFiles(portal.Dados, "sessao-*.log").Select(File.ReadAllLines)
            .Single(l => l[0].Contains(identidade.DeviceId.ToString()));
        // The five lines are start, two binary frames logged by size, chat, and end, in the order
        // they were sent.
        Assert.Equal(5, sessao.Length);
        Assert.Contains("\"type\":\"start\"", sessao[0]);
        Assert.Contains("\"codec\":\"vp8\"", sessao[0]);
        Assert.Matches(@"^frame \d+ bytes$", sessao[1]);
        Assert.Matches(@"^frame \d+ bytes$", sessao[2]);
        Assert.Equal("""{"type":"chat","from":"ana","text":"bom dia"}""", sessao[3]);
        Assert.Equal("""{"type":"end"}""", sessao[4]);
    }
}

using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Portal;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteAgent.Tests;

static class Ambiente
{
    /// <summary>LocalApplicationData of the tests (XDG_DATA_HOME here): installs and the identity go there.</summary>
    public static readonly string Pasta = Directory.CreateTempSubdirectory("suporte-testes-").FullName;

    // Before any class of the program loads, since DeviceIdentity keeps its folder in a static field.
    [ModuleInitializer]
    internal static void Iniciar() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Pasta);
}

/// <summary>The portal and recorder stand-in, in-process: the portal on a free loopback port, the recorder on its own.</summary>
public sealed class PortalLocal : IAsyncLifetime
{
    public readonly string Dados = Path.Combine(Ambiente.Pasta, "portal");
    public string BaseUrl { get; private set; } = "";
    WebApplication _app = null!;

    public async Task InitializeAsync()
    {
        _app = Servidor.Criar(["--urls", $"http://127.0.0.1:0;http://127.0.0.1:{AgentConfig.RecorderPort}",
            "--dados", Dados, "--token", "T1", "--token", "T2"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First(u => !u.EndsWith($":{AgentConfig.RecorderPort}"));
    }

    public Task DisposeAsync() => _app.StopAsync();
}

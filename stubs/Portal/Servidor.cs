// Stand-in for the NorteRel portal and its session recorder, which are not here. It does their work
// for the agent: enrollment by one-time tokens, the device challenge signed with the device's key, the
// diagnostic package, the two probes of Diagnostics, and a WebSocket recorder that keeps each session
// in a file of its own. One console line per request.
//   --token X (repeatable): an enrollment token, usable once
//   --dados DIR: where reports and sessions are written (default ./dados)
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Portal;

public static class Servidor
{
    /// <summary>The stand-in grants every device this one channel.</summary>
    static readonly string[] Canais = ["suporte"];

    public static void Main(string[] args) => Criar(args).Run();

    /// <summary>The app, built and not started.</summary>
    public static WebApplication Criar(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var dados = Directory.CreateDirectory(app.Configuration["dados"] ?? "dados").FullName;
        var tokens = new ConcurrentDictionary<string, bool>(
            args.Zip(args.Skip(1)).Where(p => p.First == "--token").Select(p => KeyValuePair.Create(p.Second, true)));
        var chaves = new ConcurrentDictionary<Guid, byte[]>();     // device → public key (SPKI)
        var nonces = new ConcurrentDictionary<Guid, byte[]>();     // device → nonce issued, usable once
        var acessos = new ConcurrentDictionary<string, Guid>();    // access token → device

        app.Use(async (ctx, next) =>
        {
            await next();
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path} → {ctx.Response.StatusCode}");
        });
        app.UseWebSockets();

        app.MapPost("/api/enrollment/confirm", (Cadastro c) =>
        {
            if (!tokens.TryRemove(c.Token, out _)) return Results.BadRequest();
            var id = Guid.NewGuid();
            chaves[id] = c.PublicKeySpkiB64;
            return Results.Ok(new { DeviceId = id });
        });

        app.MapPost("/api/device/challenge", (Dispositivo d) =>
        {
            if (!chaves.ContainsKey(d.DeviceId)) return Results.Unauthorized();
            var nonce = nonces[d.DeviceId] = RandomNumberGenerator.GetBytes(32);
            return Results.Ok(new { Nonce = nonce });
        });

        app.MapPost("/api/device/authenticate", (Autenticacao a) =>
        {
            if (!chaves.TryGetValue(a.DeviceId, out var spki) || !nonces.TryRemove(a.DeviceId, out var nonce)
                || !nonce.AsSpan().SequenceEqual(a.Nonce))
                return Results.Unauthorized();
            // As the device signs: ECDSA P-256 over SHA-256, IEEE P1363 (r||s).
            using var chave = ECDsa.Create();
            chave.ImportSubjectPublicKeyInfo(spki, out _);
            if (!chave.VerifyData(nonce, a.Signature, HashAlgorithmName.SHA256)) return Results.Unauthorized();
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            acessos[token] = a.DeviceId;
            return Results.Ok(new { AccessToken = token, Channels = Canais });
        });

        app.MapPost("/api/diagnostics", (Diagnostico d) =>
        {
            var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
            File.WriteAllText(Path.Combine(dados, $"diagnostico-{code}.txt"),
                $"agent_version: {d.AgentVersion}\nmachine_hint: {d.MachineHint}\n\n{d.Content}");
            return Results.Ok(new { Code = code });
        });

        app.MapGet("/hub/signaling/negotiate", (HttpRequest r) =>
            acessos.ContainsKey(r.Headers.Authorization.ToString().Replace("Bearer ", "")) ? Results.Ok() : Results.Unauthorized());

        // The portal's page, and the recorder where the request is a WebSocket.
        app.MapGet("/", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                await ctx.Response.WriteAsync("NorteRel portal (stand-in)");
                return;
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await Gravar(ws, Path.Combine(dados, $"sessao-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.log"));
        });

        return app;
    }

    /// <summary>Each message on a line of its own, in order: text as sent, a binary frame by its size.</summary>
    static async Task Gravar(WebSocket ws, string arquivo)
    {
        var buffer = new byte[1 << 16];
        using var mensagem = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) break;
            mensagem.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            File.AppendAllText(arquivo, (r.MessageType == WebSocketMessageType.Text
                ? Encoding.UTF8.GetString(mensagem.ToArray()) : $"frame {mensagem.Length} bytes") + "\n");
            mensagem.SetLength(0);
        }
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "end", CancellationToken.None);
    }

    record Cadastro(string Token, byte[] PublicKeySpkiB64, string MachineHint);
    record Dispositivo(Guid DeviceId);
    record Autenticacao(Guid DeviceId, byte[] Nonce, byte[] Signature);
    record Diagnostico(string Content, string AgentVersion, string MachineHint);
}

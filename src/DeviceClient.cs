using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteAgent;

internal sealed class DeviceClient
{
    /// <summary>
    /// The Web defaults plus snake_case naming. The anonymous bodies below already use snake_case
    /// names, so Nonce and signature go out as "nonce" and "signature".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient _http;

    /// <summary>
    /// One HttpClient per instance. All API paths are resolved against baseUrl.
    /// </summary>
    public DeviceClient(string baseUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(baseUrl) };
    }

    public async Task<Guid> ConfirmEnrollmentAsync(
        string token, byte[] publicKeySpki, string machineHint, CancellationToken ct = default)
    {
        // A byte[] is serialized by System.Text.Json as a base64 string, which matches the _b64
        // field name.
        var body = new
        {
            token,
            public_key_spki_b64 = publicKeySpki,
            machine_hint = machineHint,
        };
        var resp = await _http.PostAsJsonAsync("/api/enrollment/confirm", body, Json, ct);
        await EnsureOk(resp, "enrollment/confirm");
        var json = await resp.Content.ReadFromJsonAsync<JsonElement>(Json, ct);
        return json.GetProperty("device_id").GetGuid();
    }

    /// <summary>
    /// Challenge and response: the server issues a nonce and the device signs it with its private
    /// key. The key itself is never sent.
    /// </summary>
    public async Task<(string Token, IReadOnlyList<string> Channels)> AuthenticateAsync(
        DeviceIdentity identity, CancellationToken ct = default)
    {
        var chResp = await _http.PostAsJsonAsync(
            "/api/device/challenge", new { device_id = identity.DeviceId }, Json, ct);
        await EnsureOk(chResp, "device/challenge");
        var ch = await chResp.Content.ReadFromJsonAsync<JsonElement>(Json, ct);
        // The nonce is signed exactly as decoded and then sent back unchanged, again as base64,
        // alongside the signature.
        var nonce = ch.GetProperty("nonce").GetBytesFromBase64();
        var signature = identity.SignNonce(nonce);

        var authResp = await _http.PostAsJsonAsync("/api/device/authenticate",
            new { device_id = identity.DeviceId, nonce, signature }, Json, ct);
        await EnsureOk(authResp, "device/authenticate");
        var auth = await authResp.Content.ReadFromJsonAsync<JsonElement>(Json, ct);
        return (
            auth.GetProperty("access_token").GetString()!,
            auth.GetProperty("channels").EnumerateArray().Select(x => x.GetString()!).ToList()
        );
    }

    /// <summary>
    /// Envia o pacote de diagnóstico e devolve o código de suporte gerado pelo
    /// portal.
    /// </summary>
    public async Task<string> SubmitDiagnosticAsync(
        string content, string machineHint, CancellationToken ct = default)
    {
        var body = new
        {
            content,
            agent_version = AgentConfig.Version,
            machine_hint = machineHint,
        };
        var resp = await _http.PostAsJsonAsync("/api/diagnostics", body, Json, ct);
        await EnsureOk(resp, "diagnostics");
        var json = await resp.Content.ReadFromJsonAsync<JsonElement>(Json, ct);
        return json.GetProperty("code").GetString()!;
    }

    // Cada uma destas respostas pede uma providência de quem está na tela.
    private static Task EnsureOk(HttpResponseMessage resp, string what)
    {
        // Never throws on 2xx. Every other status throws InvalidOperationException with a message
        // the user can act on.
        if (resp.IsSuccessStatusCode) return Task.CompletedTask;
        var msg = (int)resp.StatusCode switch
        {
            400 => "Token inválido ou expirado. Solicite um novo token ao suporte.",
            401 => "Dispositivo não autorizado (pode ter sido revogado). Solicite um novo cadastro.",
            429 => "Muitas tentativas em pouco tempo. Aguarde alguns minutos e tente novamente.",
            _ => $"Falha de comunicação com o servidor ({what} → HTTP {(int)resp.StatusCode}).",
        };
        throw new InvalidOperationException(msg);
    }
}

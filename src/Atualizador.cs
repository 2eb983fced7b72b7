namespace RemoteAgent;

/// <summary>Comparacao das versoes CalVer (AAAA.MM.DD-rN) do agente.</summary>
static class Atualizador
{
    /// <summary>
    /// A candidata e mais nova que a atual? Compara a data e depois o N como numero (r10 vem depois
    /// de r9). Uma versao fora do formato nunca e mais nova nem mais velha.
    /// </summary>
    public static bool EhMaisNova(string candidata, string atual) =>
        Ler(candidata) is { } c && Ler(atual) is { } a && c.CompareTo(a) > 0;

    static (DateOnly Data, int N)? Ler(string versao)
    {
        var partes = versao.Trim().Split("-r");
        return partes.Length == 2
            && DateOnly.TryParseExact(partes[0], "yyyy.MM.dd", out var data)
            && int.TryParse(partes[1], out var n)
            ? (data, n) : null;
    }
}

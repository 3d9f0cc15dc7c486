using System.Security.Cryptography;
using System.Text;

namespace ArgonLauncher.Nucleo;

/// <summary>
/// O aviso para o jogo de que ele foi aberto pelo launcher: um carimbo de tempo
/// assinado, gerado na hora em que o jogo é aberto e passado como argumento na
/// linha de comando.
///
/// É uma proteção de conveniência, não de segredo: a chave compilada no .exe
/// não resiste a um programador com um descompilador na mão.
/// </summary>
public static class PasseDoLauncher
{
    public const string NomeDoArgumento = "--pelo-launcher=";

    private const string Chave = "CHAVE_DO_LAUNCHER_AQUI";

    /// <summary>Carimbo em segundos Unix e a assinatura, separados por ponto.</summary>
    public static string Gerar(long segundosUnix)
    {
        var carimbo = segundosUnix.ToString();

        // For example, 1234567890 gives "1234567890." followed by 32 hex characters.
        return $"{carimbo}.{Assinar(carimbo)}";
    }

    /// <summary>O que o launcher põe na linha de comando do jogo.</summary>
    public static string ArgumentoParaAgora() => NomeDoArgumento + Gerar(DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    /// <summary>Os primeiros 16 bytes do HMAC-SHA256 do carimbo, em hexadecimal minúsculo.</summary>
    private static string Assinar(string carimbo) => Convert.ToHexString(
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(Chave), Encoding.UTF8.GetBytes("unamed-game|" + carimbo)), 0, 16).ToLowerInvariant();
}

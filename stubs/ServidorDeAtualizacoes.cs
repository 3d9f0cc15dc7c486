// Stand-in do servidor de atualizações, que não faz parte deste repositório: publica uma pasta de
// arquivos do jogo como o launcher espera (manifest.json de formato 2 e um blob gzip por arquivo,
// endereçado pelo SHA-256 do conteúdo) e serve o resultado por HTTP em 127.0.0.1 até ser parado.
//
// Uso: dotnet run stubs/ServidorDeAtualizacoes.cs -- <pasta do jogo> <versão> <porta> [executável] [notas] [servidorWs]
// Publicar uma versão nova é parar e iniciar de novo sobre a pasta mudada, com outra versão.
#:project ../ArgonLauncher.Nucleo/ArgonLauncher.Nucleo.csproj
#:property PublishAot=false

using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using ArgonLauncher.Nucleo;

if (args.Length < 3)
{
    Console.Error.WriteLine("Uso: dotnet run stubs/ServidorDeAtualizacoes.cs -- <pasta do jogo> <versão> <porta> [executável] [notas] [servidorWs]");
    return 1;
}

var pastaDoJogo = Path.GetFullPath(args[0]);
var porta = int.Parse(args[2]);
var pastaPublicada = Path.Combine(Path.GetTempPath(), $"argon-atualizacoes-{porta}");
if (Directory.Exists(pastaPublicada))
{
    Directory.Delete(pastaPublicada, recursive: true);
}

var manifesto = new ManifestoRemoto
{
    Formato = 2,
    Versao = args[1],
    GeradoEm = DateTimeOffset.UtcNow.ToString("O"),
    Notas = args.Length > 4 ? args[4] : string.Empty,
    ServidorWs = args.Length > 5 ? args[5] : string.Empty,
};
if (args.Length > 3)
{
    manifesto.Executavel = args[3];
}

foreach (var arquivo in Directory.EnumerateFiles(pastaDoJogo, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
{
    var conteudo = File.ReadAllBytes(arquivo);
    var sha256 = Convert.ToHexString(SHA256.HashData(conteudo)).ToLowerInvariant();
    var blob = $"blobs/{sha256[..2]}/{sha256}.gz";
    var caminhoDoBlob = Path.Combine(pastaPublicada, blob);
    Directory.CreateDirectory(Path.GetDirectoryName(caminhoDoBlob)!);
    using (var compressor = new GZipStream(File.Create(caminhoDoBlob), CompressionLevel.Optimal))
    {
        compressor.Write(conteudo);
    }

    manifesto.Arquivos.Add(new ArquivoDoManifesto
    {
        Caminho = Path.GetRelativePath(pastaDoJogo, arquivo).Replace(Path.DirectorySeparatorChar, '/'),
        Tamanho = conteudo.Length,
        TamanhoComprimido = new FileInfo(caminhoDoBlob).Length,
        Sha256 = sha256,
        Blob = blob,
    });
}

manifesto.TotalArquivos = manifesto.Arquivos.Count;
manifesto.TamanhoTotalBytes = manifesto.Arquivos.Sum(arquivo => arquivo.Tamanho);
manifesto.TamanhoDownloadBytes = manifesto.Arquivos.Sum(arquivo => arquivo.TamanhoComprimido);
Directory.CreateDirectory(pastaPublicada);
File.WriteAllText(Path.Combine(pastaPublicada, "manifest.json"), JsonSerializer.Serialize(manifesto, new JsonSerializerOptions { WriteIndented = true }));

// Só o manifesto e os blobs que ele cita são servidos; qualquer outro caminho recebe 404.
var servidos = manifesto.Arquivos.Select(arquivo => arquivo.Blob).Append("manifest.json").ToHashSet(StringComparer.Ordinal);

using var ouvinte = new HttpListener();
ouvinte.Prefixes.Add($"http://127.0.0.1:{porta}/");
ouvinte.Start();
Console.WriteLine($"Versão {manifesto.Versao} ({manifesto.TotalArquivos} arquivos) em http://127.0.0.1:{porta}/ — Ctrl+C para parar.");

while (true)
{
    var contexto = await ouvinte.GetContextAsync();
    _ = Task.Run(async () =>
    {
        var pedido = contexto.Request.Url!.AbsolutePath.TrimStart('/');
        using var resposta = contexto.Response;
        if (!servidos.Contains(pedido))
        {
            resposta.StatusCode = 404;
            return;
        }

        var bytes = await File.ReadAllBytesAsync(Path.Combine(pastaPublicada, pedido));
        resposta.ContentLength64 = bytes.Length;
        await resposta.OutputStream.WriteAsync(bytes);
    });
}

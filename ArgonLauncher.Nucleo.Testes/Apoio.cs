using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace ArgonLauncher.Nucleo.Testes;

/// <summary>
/// Servidor de atualizações dentro do teste: publica um manifesto e os blobs gzip feitos dos bytes
/// que o teste escolhe, e anota cada blob pedido.
/// </summary>
public sealed class ServidorFalso : HttpMessageHandler
{
    public const string UrlBase = "http://atualizacoes.teste/jogo";

    private readonly ConcurrentDictionary<string, byte[]> respostas = new();

    public ConcurrentQueue<string> BlobsPedidos { get; } = new();

    /// <summary>Se dado, roda antes de servir cada blob; o teste o usa para segurar um download.</summary>
    public Func<Task>? AntesDoBlob { get; set; }

    /// <summary>Troca o manifesto servido por um da versão dada com estes arquivos.</summary>
    public void Publicar(string versao, Dictionary<string, byte[]> arquivos)
    {
        var manifesto = new ManifestoRemoto { Formato = 2, Versao = versao };
        foreach (var (caminho, conteudo) in arquivos)
        {
            var sha256 = Convert.ToHexString(SHA256.HashData(conteudo)).ToLowerInvariant();
            var blob = $"blobs/{sha256[..2]}/{sha256}.gz";
            using var comprimido = new MemoryStream();
            using (var compressor = new GZipStream(comprimido, CompressionLevel.Fastest))
            {
                compressor.Write(conteudo);
            }

            respostas[blob] = comprimido.ToArray();
            manifesto.Arquivos.Add(new ArquivoDoManifesto
            {
                Caminho = caminho, Tamanho = conteudo.Length, TamanhoComprimido = respostas[blob].Length, Sha256 = sha256, Blob = blob,
            });
        }

        respostas["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifesto);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken cancelamento)
    {
        var caminho = pedido.RequestUri!.AbsolutePath[(new Uri(UrlBase).AbsolutePath.Length + 1)..];
        if (caminho != "manifest.json")
        {
            BlobsPedidos.Enqueue(caminho);
            await (AntesDoBlob?.Invoke() ?? Task.CompletedTask);
        }

        return respostas.TryGetValue(caminho, out var conteudo)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(conteudo) }
            : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}

/// <summary>
/// Cada teste ganha uma pasta temporária com a pasta de dados do launcher, o servidor falso e o
/// atualizador ligado a ele, como a janela os usa.
/// </summary>
public abstract class ComPastaTemporaria : IDisposable, IProgress<ProgressoDaAtualizacao>
{
    protected readonly string Raiz = Directory.CreateTempSubdirectory("argon-testes-").FullName;
    protected readonly ServidorFalso Servidor = new();
    protected readonly AtualizadorIncremental Atualizador;
    protected readonly LocalDeInstalacao Local;
    protected readonly ConcurrentQueue<ProgressoDaAtualizacao> Relatorios = new();

    protected ComPastaTemporaria()
    {
        Atualizador = new AtualizadorIncremental(new HttpClient(Servidor));
        Local = NovoLocal();
    }

    protected string PastaDoJogo => Local.PastaDoJogo!;

    protected LocalDeInstalacao NovoLocal() => new("Jogo Teste", Path.Combine(Raiz, "dados"));

    protected static Dictionary<string, byte[]> Arquivos(params (string Caminho, string Texto)[] arquivos) =>
        arquivos.ToDictionary(arquivo => arquivo.Caminho, arquivo => System.Text.Encoding.UTF8.GetBytes(arquivo.Texto));

    /// <summary>Publica a versão e a aplica na pasta escolhida, como a janela: busca o manifesto, depois aplica.</summary>
    protected async Task<PlanoDeAtualizacao> PublicarEAplicarAsync(string versao, Dictionary<string, byte[]> arquivos)
    {
        if (!Local.JaEscolheu)
        {
            Local.Escolher(Local.PastaSugerida);
        }

        Servidor.Publicar(versao, arquivos);
        var manifesto = await Atualizador.BuscarManifestoAsync(ServidorFalso.UrlBase, CancellationToken.None);
        return await Atualizador.AplicarAtualizacaoAsync(PastaDoJogo, ServidorFalso.UrlBase, manifesto, 4, this, CancellationToken.None);
    }

    public void Report(ProgressoDaAtualizacao valor) => Relatorios.Enqueue(valor);

    public void Dispose() => Directory.Delete(Raiz, recursive: true);
}

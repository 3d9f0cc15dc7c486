/*
 * Decides whether a folder is too dangerous to hold the game by comparing its normalized full path
 * with the drive root and with system and user folders taken from Environment.GetFolderPath.
 * Matches are exact and case-insensitive, so a subfolder such as Documents\Game is allowed.
 */
namespace ArgonLauncher.Nucleo;

/// <summary>
/// Pastas onde o jogo nunca pode ser escolhido: uma desinstalação que apagasse
/// pastas de sistema ou de documentos ia ser pior que a falha em si.
/// </summary>
public static class PastaProtegida
{
    public static bool EhProtegida(string pasta)
    {
        var absoluta = Normalizar(pasta);

        var raiz = Path.GetPathRoot(absoluta);
        // A root like "C:\" normalizes to "C:", so choosing a whole drive is refused; a path with
        // no root is refused too.
        if (string.IsNullOrEmpty(raiz) || string.Equals(absoluta, Normalizar(raiz), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var protegida in PastasDoSistema())
        {
            if (string.Equals(absoluta, protegida, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> PastasDoSistema()
    {
        // Folders the system does not define come back blank and are skipped.
        foreach (var pasta in new[] {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.MyMusic,
            Environment.SpecialFolder.MyVideos,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.CommonApplicationData})
        {
            var caminho = Environment.GetFolderPath(pasta);
            if (!string.IsNullOrWhiteSpace(caminho))
            {
                yield return Normalizar(caminho);
            }
        }

        var perfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(perfil))
        {
            // Downloads has no entry in this list, so its path is built from the user profile.
            yield return Normalizar(Path.Combine(perfil, "Downloads"));
        }
    }

    /// <summary>
    /// Trailing separators are trimmed so "C:\Windows\" and "C:\Windows" compare equal.
    /// </summary>
    private static string Normalizar(string pasta) => Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}

using System.Windows;

namespace ArgonLauncher;

/// <summary>
/// Inicialização da aplicação WPF. O ponto de entrada é gerado pelo XAML (App.xaml), cujo
/// <c>StartupUri</c> abre a janela principal.
/// </summary>
public partial class App : Application
{
}

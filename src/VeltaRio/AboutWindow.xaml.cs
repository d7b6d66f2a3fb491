/*
 * Builds a modal about dialog that fills a localized version string from the assembly's attributes
 * and hands the site link to the shell instead of navigating inside the window.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using VeltaRio.Localization;

namespace VeltaRio;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = LocalizationService.L("About_VersionFormat", AppVersion());
        SiteLink.NavigateUri = new Uri("https://www.author-site.example/");
    }

    /// <summary>
    /// The embedded AssemblyInformationalVersion first, then the numeric
    /// AssemblyVersion as major.minor.build.
    /// </summary>
    private static string AppVersion()
    {
        // A non-empty informational version is shown unchanged and takes priority over the numeric
        // assembly version.
        string? informational = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational))
        {
            return informational;
        }

        Version? asm = Assembly.GetExecutingAssembly().GetName().Version;
        if (asm is null)
        {
            return string.Empty;
        }

        // Build is -1 when the version has only two parts, so Math.Max clamps it; version 2.5
        // yields "2.5.0".
        return $"{asm.Major}.{asm.Minor}.{Math.Max(0, asm.Build)}";
    }

    private void OnSiteNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Open in the default browser, resolved through the shell.
        ShellLauncher.Open(e.Uri.AbsoluteUri);
        // Stops the RequestNavigate event from routing further up the element tree once the shell
        // has opened the link.
        e.Handled = true;
    }

    private void OnOkClick(object sender, RoutedEventArgs e) => Close();

}

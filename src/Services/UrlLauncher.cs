using System.Diagnostics;
using System.Windows;

namespace ConsoleMenu.Services;

/// <summary>
/// Opens a web page in the user's default browser, logging the outcome and surfacing an error
/// dialog (with the URL) if the browser cannot be started.
/// </summary>
public static class UrlLauncher
{
    public static void Open(string url, string description, LoggingService log, Window? owner = null)
    {
        try
        {
            // UseShellExecute is needed on .NET Core and later so that a URL opens in the
            // registered browser instead of failing as an executable name.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            log.Info($"Opened {description} in the default browser ('{url}').");
        }
        catch (Exception ex)
        {
            log.Error($"Failed to open {description} ('{url}')", ex);
            string message = $"The page could not be opened in your browser:\n{ex.Message}\n\n"
                           + $"You can reach it directly at:\n{url}";
            // With an owner the dialog stays above that window; without one it is shown unowned.
            if (owner is not null)
            {
                MessageBox.Show(owner, message, "Could Not Open Browser", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(message, "Could Not Open Browser", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}

/*
 * Shows the installed and published versions side by side, opens the download page in the default
 * browser when asked, and closes on request.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace RecoveryWizard;

public partial class UpdateAvailableWindow : Window
{
    internal UpdateAvailableWindow(Version current, Version published)
    {
        InitializeComponent();
        // Version.ToString prints only the components that were set, so values may read as 1.2 or
        // 1.2.3.4.
        VersionSummary.Text = $"Installed version: {current}\nAvailable version: {published}";
    }

    private void OpenDownloadPage(object sender, RoutedEventArgs e)
    {
        var uri = "https://downloads.example/mssqllogundo";
        try
        {
            // UseShellExecute lets the shell pass the address to the default browser; the using
            // statement disposes only the returned process handle, which may be null, not the
            // browser itself.
            using var process = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Fall back to a visible address so the lead can still copy it.
            LinkStatus.Text = $"Open this address in your browser: {uri}";
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}

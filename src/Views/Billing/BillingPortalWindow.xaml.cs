/*
 * Shows the subscription portal in an embedded WebView2 browser. If the browser cannot start, it
 * shows a message and an open-in-browser option instead. The URL is fixed when the window is
 * built, and Loaded initializes the control and navigates once. Refresh reloads the page, and the
 * external button passes the same URL to the shell. Closing the window brings its owner, or the
 * main window, back to the front.
 */
using System;
using System.Diagnostics;
using System.Windows;
using dalsaNo.Services.Ui;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace dalsaNo.Views.Billing;

/// <summary>Subscribe / pricing inside the app (vendor site over HTTPS).</summary>
public partial class BillingPortalWindow : Window
{
    private readonly string _portalUrl;
    /// <summary>
    /// Set on the first Loaded event so a repeated Loaded does not initialize WebView2 again.
    /// </summary>
    private bool _initialized;

    public BillingPortalWindow(string portalUrl)
    {
        // A blank or whitespace URL falls back to a built-in pricing page address; any other URL
        // is trimmed.
        _portalUrl = string.IsNullOrWhiteSpace(portalUrl)
            ? "https://pos-vendor.example/pos-system.html#pricing-section"
            : portalUrl.Trim();

        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        try
        {
            var environment = await WebView2HostHelper.CreateEnvironmentAsync("billing");
            await PortalWebView.EnsureCoreWebView2Async(environment);
            PortalWebView.CoreWebView2.Navigate(_portalUrl);
            StatusText.Text = "Signed in — subscribe below.";
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Both failure paths hide the browser and show the fallback panel with a reason.
            ShowRuntimeFallback("WebView2 Runtime is not installed on this PC.");
        }
        catch (Exception ex)
        {
            ShowRuntimeFallback($"Unable to open the in-app site: {ex.Message}");
        }
    }

    private void ShowRuntimeFallback(string message)
    {
        PortalWebView.Visibility = Visibility.Collapsed;
        RuntimeFallbackMessage.Text = message;
        RuntimeFallbackPanel.Visibility = Visibility.Visible;
        StatusText.Text = "Open in browser instead.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // The owner is read before base.OnClosed runs.
        var owner = Owner ?? Application.Current?.MainWindow;
        base.OnClosed(e);
        if (owner is null)
        {
            return;
        }

        // The restore is queued on the owner's dispatcher, so it runs after this window finishes
        // closing.
        owner.Dispatcher.BeginInvoke(() =>
        {
            if (owner.WindowState == WindowState.Minimized)
            {
                owner.WindowState = WindowState.Normal;
            }

            owner.Activate();
            // Setting Topmost on and then off raises the owner above other windows without leaving
            // it pinned on top.
            owner.Topmost = true;
            owner.Topmost = false;
            owner.Focus();
        });
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // CoreWebView2 stays null until initialization completes, so a refresh before then
            // does nothing.
            PortalWebView.CoreWebView2?.Reload();
        }
        catch
        {
            // Ignore refresh failures before navigation completes.
        }
    }

    private void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL in the default browser.
            Process.Start(new ProcessStartInfo(_portalUrl) { UseShellExecute = true });
        }
        catch
        {
            StatusText.Text = "Could not open the external browser.";
        }
    }
}

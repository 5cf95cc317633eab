/*
 * Gives each WebView2 host its own user-data folder under local application data, and creates a
 * browser environment that uses that folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace dalsaNo.Services.Ui;

public static class WebView2HostHelper
{
    public static string GetUserDataFolder(string hostName)
    {
        var segment = string.IsNullOrWhiteSpace(hostName) ? "default" : hostName.Trim();

        // Characters not allowed in file names become underscores, so "a/b" becomes folder "a_b";
        // a blank host name uses "default".
        foreach (var ch in Path.GetInvalidFileNameChars())
            segment = segment.Replace(ch, '_');

        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dalsaNo",
            "WebView2",
            segment);

        Directory.CreateDirectory(root);
        return root;
    }

    public static Task<CoreWebView2Environment> CreateEnvironmentAsync(string hostName) =>
        CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: GetUserDataFolder(hostName));
}

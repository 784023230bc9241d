using Microsoft.Web.WebView2.Core;
using Serilog;

namespace Torsavan.Product.Views.Infrastructure;

/// <summary>
/// The one WebView2 browser environment the add-in's overlays share (one user-data folder, so one
/// browser process). Created on first use; a failed creation is retried on the next request.
/// </summary>
public sealed class WebView2EnvironmentFactory
{
    private readonly string _userDataFolder;
    private readonly object _gate = new();
    private Task<CoreWebView2Environment>? _environment;

    public WebView2EnvironmentFactory(string userDataFolder)
    {
        _userDataFolder = userDataFolder ?? throw new ArgumentNullException(nameof(userDataFolder));
    }

    public Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        lock (_gate)
        {
            if (_environment is null || _environment.IsFaulted || _environment.IsCanceled)
            {
                Log.Debug("[WebView2Env] creating environment in {Folder}", _userDataFolder);
                _environment = CoreWebView2Environment.CreateAsync(null, _userDataFolder);
            }
            return _environment;
        }
    }
}

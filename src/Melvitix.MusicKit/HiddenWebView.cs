using System.IO;
using System.Windows.Interop;

using Microsoft.Web.WebView2.Core;

namespace Melvitix.MusicKit;

// WebView2 is hosted in a hidden window rather than as a child control. A
// child window inside an embedded Windows PowerShell runspace collapses to
// one pixel and never composites a single DWM frame, which leaves EME stuck
// at SecurityError. A window that is painted correctly but placed off-screen
// composites fine.
internal sealed class HiddenWebView
{
	/// <summary>
	/// Win32 WS_POPUP and WS_EX_TOOLWINDOW: no caption or border, and no entry in the taskbar or
	/// Alt+Tab.
	/// </summary>
	const int WsPopup = unchecked((int)0x80000000);
	const int WsExToolWindow = 0x00000080;

	/// <summary>
	/// Loaded once, in the type initializer. A missing resource surfaces as a
	/// TypeInitializationException on first use of this type.
	/// </summary>
	static readonly byte[] IndexHtml = ReadResource("index.html");
	static readonly byte[] HostScript = ReadResource("musickit-host.js");

	static byte[] ReadResource(string name)
	{
		// The manifest name must match "Melvitix.MusicKit.Web." plus the file name exactly.
		var full = "Melvitix.MusicKit.Web." + name;
		var assembly = typeof(HiddenWebView).Assembly;
		// Every app embeds this module at the same name, so the resource must
		// come from this assembly and nowhere else.
		using var stream = assembly.GetManifestResourceStream(full)
			?? throw new InvalidOperationException("The embedded resource '" + full + "' is missing from the assembly.");
		using var memory = new MemoryStream();
		stream.CopyTo(memory);
		return memory.ToArray();
	}

	readonly Action<string> _log;
	readonly string _virtualHost;
	readonly HwndSource _source;
	readonly CoreWebView2Environment _environment;
	readonly CoreWebView2Controller _controller;

	HiddenWebView(HwndSource source, CoreWebView2Environment environment,
		CoreWebView2Controller controller, string virtualHost, Action<string> log)
	{
		_source = source;
		_environment = environment;
		_controller = controller;
		_virtualHost = virtualHost;
		_log = log;
	}

	public string PageUri => "https://" + _virtualHost + "/index.html";
	public CoreWebView2 Core => _controller.CoreWebView2;

	public static async Task<HiddenWebView> CreateAsync(string userDataFolder,
		string virtualHost, Action<string> log)
	{
		try
		{
			// Querying the version first turns a missing runtime into its own error code before
			// any window is created.
			log("WebView2 runtime " + CoreWebView2Environment.GetAvailableBrowserVersionString());
		}
		catch (WebView2RuntimeNotFoundException ex)
		{
			throw new MusicKitException(
				"The Microsoft Edge WebView2 runtime is not installed, so Apple Music cannot be used. " +
				"Install it from https://developer.microsoft.com/microsoft-edge/webview2/.",
				"WEBVIEW2_MISSING", ex);
		}

		Directory.CreateDirectory(userDataFolder);

		var options = new CoreWebView2EnvironmentOptions
		{
			// Not strictly needed for MusicKit (which starts playback from a
			// user gesture anyway), but it matches what a browser does and
			// avoids surprise failures if a future call needs it.
			AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"
		};

		HwndSource? source = null;
		try
		{
			// At -32000,-32000 the window sits off every monitor but still paints. 1×1 keeps its
			// footprint minimal.
			var parameters = new HwndSourceParameters("Melvitix.MusicKit host")
			{
				Width = 1,
				Height = 1,
				PositionX = -32000,
				PositionY = -32000,
				WindowStyle = WsPopup,
				ExtendedWindowStyle = WsExToolWindow
			};
			source = new HwndSource(parameters);

			// ConfigureAwait(true) keeps the continuations on the thread that owns the HwndSource,
			// which the controller calls below run on.
			var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options)
				.ConfigureAwait(true);
			var controller = await environment.CreateCoreWebView2ControllerAsync(source.Handle)
				.ConfigureAwait(true);
			controller.IsVisible = false;
			controller.Bounds = new System.Drawing.Rectangle(0, 0, 1, 1);

			var host = new HiddenWebView(source, environment, controller, virtualHost, log);
			// The filter and handlers are in place before Navigate, so even the first request for
			// index.html is served from the embedded bytes.
			host.Prepare();
			controller.CoreWebView2.Navigate(host.PageUri);
			return host;
		}
		catch (Exception ex) when (ex is not MusicKitException)
		{
			// Only the window is released here. A MusicKitException passes through unwrapped.
			source?.Dispose();
			throw new MusicKitException("WebView2 could not be started: " + ex.Message, "WEBVIEW2_FAILED", ex);
		}
	}

	void Prepare()
	{
		// Only this virtual host is intercepted. Other origins go to the network.
		Core.AddWebResourceRequestedFilter("https://" + _virtualHost + "/*", CoreWebView2WebResourceContext.All);
		Core.WebResourceRequested += OnWebResourceRequested;
		Core.NewWindowRequested += OnNewWindowRequested;
		Core.NavigationCompleted += OnNavigationCompleted;
	}

	// Serves the two embedded files from a virtual https:// origin instead of
	// via NavigateToString. NavigateToString loads the page at about:blank,
	// and about:blank contents are rendered with a null-origin security
	// context - every MusicKit DRM request from there reports
	// "origin: null" and CDM licence fetch fails with SecurityError. A real
	// https origin gives the page a usable Origin.
	void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
	{
		// Only AbsolutePath is matched, so a query string is ignored. An unparseable URI is
		// treated as the root.
		var path = Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var parsed)
			? parsed.AbsolutePath
			: "/";
		var (content, mime) = path switch
		{
			"/" or "/index.html" => (IndexHtml, "text/html; charset=utf-8"),
			"/musickit-host.js" => (HostScript, "application/javascript; charset=utf-8"),
			_ => ((byte[]?)null, (string?)null)
		};
		if (content is null || mime is null)
		{
			args.Response = _environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
			return;
		}
		// A new read-only stream per request, so concurrent requests never share a read position.
		var stream = new MemoryStream(content, writable: false);
		args.Response = _environment.CreateWebResourceResponse(
			stream, 200, "OK", "Content-Type: " + mime + "\r\nCache-Control: no-store");
	}

	void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
	{
		// A popup is only logged here, never approved from here.
		var description = Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)
			? u.Scheme + "://" + u.Host
			: "(unparseable uri)";
		_log("a popup was opened for " + description + "; left to WebView2's default handling");
	}

	void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
	{
		if (!e.IsSuccess) _log($"navigation failed: {e.WebErrorStatus}");
	}

	public async Task<bool> WaitForPageAsync(TimeSpan timeout, CancellationToken ct)
	{
		// Polls every 250 ms. A probe that starts just before the deadline still runs to
		// completion.
		var deadline = DateTimeOffset.UtcNow + timeout;
		while (DateTimeOffset.UtcNow < deadline)
		{
			ct.ThrowIfCancellationRequested();
			try
			{
				// The host signals both the bridge (musicKitHost) and the
				// library it drives (MusicKit); either alone is not "ready".
				var ready = await Core
					.ExecuteScriptAsync("!!(window.musicKitHost && window.MusicKit)")
					.ConfigureAwait(true);
				// ExecuteScriptAsync returns JSON text, so a boolean true arrives as the string
				// "true".
				if (ready == "true") return true;
			}
			catch (InvalidOperationException) { }
			await Task.Delay(TimeSpan.FromMilliseconds(250), ct).ConfigureAwait(true);
		}
		return false;
	}

	public void Close()
	{
		// Handlers are detached before the controller closes, so none fire into a closing host.
		_controller.CoreWebView2.WebResourceRequested -= OnWebResourceRequested;
		_controller.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
		_controller.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
		_controller.Close();
		_source.Dispose();
	}
}

public sealed record MusicSong(string Id, string Title, string ArtistName, string? AlbumName,
	TimeSpan? Duration, string? CatalogId, string? LibraryId);

public sealed record MusicPlaylist(string Id, string Name, int? TrackCount, bool IsLibrary);

public sealed record NowPlayingItem(string Id, string Title, string ArtistName,
	string? CatalogId, string? LibraryId);

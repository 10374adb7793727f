using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Lintel.Plugin.Core;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Lintel.Plugin.Bridge {
    /// <summary>
    /// The Calrerix dockable pane — a WebView2 loading the hosted library UI
    /// (WebBaseUrl + "/pane"). Window shopping works with zero sign-in; Install lands
    /// rfa on disk and POSTs the path back through this same BridgeHandler, where
    /// the signed-in C# side places it via ImportActions.
    /// </summary>
    public class BrowserPaneControl : Grid, IDockablePaneProvider {
        private readonly WebView2 _webView;
        private readonly BridgeHandler _handler;
        private readonly ExternalEvent _externalEvent;
        private readonly PluginConfig _config;
        private bool _initStarted;
        // Float mode: the WebView2 temporarily lives
        // in a plain top-level window so the library can keep a permanent seat
        // during a discipline meeting while elements get selected in the model.
        // Non-modal windows stay interactive while Revit runs — no extra ExternalEvent.
        private Window _floatWindow;

        internal BrowserPaneControl(BridgeHandler handler, ExternalEvent externalEvent,
                                    PluginConfig config) {
            _handler = handler;
            _externalEvent = externalEvent;
            _config = config;
            // Respond is wired here, before the WebView exists, so every answer goes through
            // PostToWeb.
            _handler.Respond = PostToWeb;

            _webView = new WebView2 {
                // UDF under LocalApplicationData (not Roaming) — WebView2 profile
                // data doesn't belong in roaming profile sync. Overridable via env
                // var: a stale/locked Revit-binding profile blocks pane creation.
                CreationProperties = new CoreWebView2CreationProperties {
                    UserDataFolder = Environment.GetEnvironmentVariable("LINTEL_WEBVIEW2_UDF")
                        ?? Path.Combine(
                               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "Lintel", "WebView2"),
                    AdditionalBrowserArguments = Environment.GetEnvironmentVariable("LINTEL_WEBVIEW2_ARGS")
                },
            };
            Children.Add(_webView);
            Loaded += OnLoaded;
        }

        public void SetupDockablePane(DockablePaneProviderData data) {
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState {
                DockPosition = DockPosition.Right,
            };
        }

        private async void OnLoaded(object sender, RoutedEventArgs e) {
            // Loaded fires again each time the pane re-enters the visual tree, e.g. on dock
            // changes; setup must run only once.
            if (_initStarted) return;
            _initStarted = true;
            // This is an async void handler: an uncaught exception here would reach the
            // dispatcher, so everything is caught.
            try {
                await _webView.EnsureCoreWebView2Async();
                _webView.CoreWebView2.WebMessageReceived += OnWebMessage;
                _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                // target="_blank" links (the guest-confirm link back to web) have
                // no native window in a pane host; hand http(s) off to the default
                // browser instead of swallowing the request.
                _webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                _webView.CoreWebView2.Navigate(PaneUrl);
            } catch (Exception ex) {
                // WebView2 runtime missing / UDF locked etc — make it user-visible
                // rather than a silently dead pane.
                ShowFatal("WebView2 failed to initialize:\n\n" + ex);
            }
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
            e.Handled = TryOpenInSystemBrowser(e.Uri);
        }

        /// <summary>Open an absolute http(s) URL in the default browser. Returns
        /// false (link dropped) for anything that isn't a plain http(s) URL —
        /// never hand arbitrary schemes to the shell.</summary>
        internal static bool TryOpenInSystemBrowser(string url) {
            Uri uri;
            // Relative URLs, null, and schemes such as mailto: or file: all return false.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
            try {
                // UseShellExecute lets Windows open the URL with the default browser.
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
                return true;
            } catch (Exception ex) {
                ErrorReporter.Report("open-external", ex);
                return false;
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if (e.IsSuccess) return;
            // Load-failure fallback: inline HTML posted as a string so the embedded
            // script (and its window.chrome.webview calls) still runs.
            string html = LoadEmbeddedFallback()
                .Replace("{{URL}}", _config.WebBaseUrl)
                .Replace("{{STATUS}}", e.WebErrorStatus.ToString());
            // The fallback page's source is about:blank, which OnWebMessage accepts.
            _webView.CoreWebView2.NavigateToString(html);
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            // Only the library's own origin (or the load-failure page, shown as about:blank)
            // speaks the bridge: a page the pane was navigated to elsewhere is ignored.
            Uri source;
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out source)) return;
            // Only scheme, host and port are compared: any path on the library server passes,
            // while http versus https or another port does not.
            if (source.AbsoluteUri != "about:blank" && Uri.Compare(source, new Uri(PaneUrl),
                    UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0) return;
            string raw;
            try {
                raw = e.TryGetWebMessageAsString();
            } catch (Exception) {
                return; // non-string payload — not our protocol
            }
            if (string.IsNullOrEmpty(raw)) return;

            BridgeRequest request;
            try {
                request = JsonSerializer.Deserialize<BridgeRequest>(raw,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            } catch (JsonException) {
                return;
            }
            // Without an id the answer could not be matched, so the message is dropped.
            if (request == null || string.IsNullOrEmpty(request.Id)) return;

            _handler.Enqueue(request);
            // Raise only asks Revit; the request is answered later from Execute in the API
            // context.
            _externalEvent.Raise();
        }

        /// <summary>Post a response json to the web; hops to the UI thread if needed
        /// (handler may respond from the first Idling or a later one).</summary>
        private void PostToWeb(string responseJson) {
            // Invoke blocks until the post runs on the UI thread, so Execute waits for each
            // answer. Before initialization CoreWebView2 is null and the answer is dropped.
            Dispatcher.Invoke(() => {
                _webView.CoreWebView2?.PostWebMessageAsString(responseJson);
            });
        }

        private string PaneUrl {
            get => _config.WebBaseUrl.TrimEnd('/') + "/pane";
        }

        /// <summary>Navigate the pane back to its library page.</summary>
        internal void ReloadWeb() {
            Dispatcher.Invoke(() => {
                _webView.CoreWebView2?.Navigate(PaneUrl);
            });
        }

        // ---- Float window ------------------------------------------------

        /// <summary>True while the WebView2 lives in the escape-hatch window.</summary>
        internal bool IsFloating {
            get => _floatWindow != null;
        }

        /// <summary>Toggle float mode; returns true when now floating. The
        /// UIApplication (from an API-context marshal in the caller) lets the
        /// pane toggle itself rather than making a JS round trip.</summary>
        internal bool ToggleFloat(UIApplication uiapp) {
            // Float and Dock move WPF elements, so they run on the pane's dispatcher; the returned
            // value is the state after the toggle.
            return Dispatcher.Invoke(() => {
                if (_floatWindow == null) Float(uiapp); else Dock(uiapp);
                return IsFloating;
            });
        }

        private void Float(UIApplication uiapp) {
            if (_floatWindow != null) return;
            // A WPF element has one parent at a time, so the WebView leaves the grid before
            // becoming the window content.
            Children.Remove(_webView);
            Children.Add(BuildPlaceholder());

            _floatWindow = new Window {
                Title = "Calrerix Library",
                Width = 520, Height = 820, MinWidth = 320, MinHeight = 400,
                Content = _webView,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
            };
            // Keep the library window above Revit but owned so it doesn't show up
            // loose on the taskbar.
            new System.Windows.Interop.WindowInteropHelper(_floatWindow).Owner =
                Process.GetCurrentProcess().MainWindowHandle;
            // Closed comes on the UI thread outside the API context, so ShowPane is queued through
            // the handler to get a UIApplication.
            _floatWindow.Closed += (s, e) => {
                if (_floatWindow == null) return; // dock path already restored
                ReturnWebViewToPane();
                // Library window closed by the user: bring the pane back.
                _handler.RunInApiContext(ShowPane);
            };
            _floatWindow.Show();

            // Hide the pane so Revit doesn't carry a placeholder-only docked panel.
            HidePane(uiapp);
        }

        private void Dock(UIApplication uiapp) {
            if (_floatWindow == null) return;
            ReturnWebViewToPane();
            ShowPane(uiapp);
        }

        private void ReturnWebViewToPane() {
            var window = _floatWindow;
            if (window == null) return;
            // Cleared before Close so the Closed handler this triggers sees null and returns
            // early.
            _floatWindow = null;
            // Detaching the WebView lets it be added back to the grid.
            window.Content = null;
            try { window.Close(); } catch (InvalidOperationException) {
                // The window is already closing.
            }
            // Clear removes the placeholder along with anything else in the grid.
            Children.Clear();
            Children.Add(_webView);
        }

        private static void HidePane(UIApplication uiapp) {
            try {
                uiapp?.GetDockablePane(new DockablePaneId(App.PaneGuid))?.Hide();
            } catch (Exception) {
                // best effort
            }
        }

        private static void ShowPane(UIApplication uiapp) {
            try {
                uiapp?.GetDockablePane(new DockablePaneId(App.PaneGuid))?.Show();
            } catch (Exception) {
                // best effort
            }
        }

        private UIElement BuildPlaceholder() {
            var panel = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            panel.Children.Add(new TextBlock {
                Text = "The library is floating in its own window.",
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap,
            });
            var dock = new Button {
                Content = "Dock it back here",
                Padding = new Thickness(12, 6, 12, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // A click runs outside the API context; Dock is queued so it gets the UIApplication it
            // needs for ShowPane.
            dock.Click += (s, e) => _handler.RunInApiContext(Dock);
            panel.Children.Add(dock);
            return panel;
        }

        private void ShowFatal(string text) {
            Children.Clear();
            Children.Add(new TextBlock {
                Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10),
            });
        }

        private static string LoadEmbeddedFallback() {
            Assembly asm = Assembly.GetExecutingAssembly();
            string name = asm.GetManifestResourceNames()
                .First(n => n.EndsWith("fallback.html", StringComparison.OrdinalIgnoreCase));
            using (Stream s = asm.GetManifestResourceStream(name))
            using (StreamReader reader = new StreamReader(s))
                return reader.ReadToEnd();
        }
    }
}

// Stand-in for Microsoft's WebView2 runtime (a browser engine, Windows only), with only the
// members that the shell calls. It runs no page and no JavaScript: Navigate shows the address in
// the control and prints "main navigate <url>" or "mini navigate <url>" (the mini player's page
// has mini=1 in its address); PostWebMessageAsString prints "main <json>" or "mini <json>". What
// the page would post is read from standard input, one JSON a line, a line starting "mini " for
// the mini player, and raised as WebMessageReceived on that view's UI thread. The page itself is
// tried in a browser at the printed address. See README, "Stand-ins".
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2PermissionKind { UnknownPermission, Autoplay }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments) { }
    }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Like the real runtime: none when WEBVIEW2_BROWSER_EXECUTABLE_FOLDER names a folder that
        /// does not exist.
        /// </summary>
        public static string? GetAvailableBrowserVersionString()
        {
            var ordner = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            return !string.IsNullOrEmpty(ordner) && !Directory.Exists(ordner) ? null : "stand-in (stubs/WebView2)";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, CoreWebView2EnvironmentOptions? options)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string nachricht;
        internal CoreWebView2WebMessageReceivedEventArgs(string nachricht) { this.nachricht = nachricht; }
        public string TryGetWebMessageAsString() => nachricht;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2
    {
        private static readonly List<CoreWebView2> Ansichten = new();
        private static Thread? leser;
        private readonly WinForms.WebView2 steuerelement;
        /// "main" or "mini", from the address last navigated to.
        private string name = "main";

        internal CoreWebView2(WinForms.WebView2 steuerelement)
        {
            this.steuerelement = steuerelement;
            lock (Ansichten)
            {
                Ansichten.Add(this);
                if (leser != null) return;
                leser = new Thread(Lesen) { IsBackground = true, Name = "WebView2 stdin" };
                leser.Start();
            }
        }

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
#pragma warning disable CS0067 // no page here opens windows or asks for permissions
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            name = uri.Contains("mini=1") ? "mini" : "main";
            steuerelement.Text = uri;
            steuerelement.Invalidate();
            Ausgeben(name + " navigate " + uri);
        }

        public void PostWebMessageAsString(string webMessageAsString) => Ausgeben(name + " " + webMessageAsString);

        private static void Ausgeben(string zeile)
        {
            lock (Ansichten) { Console.Out.WriteLine(zeile); Console.Out.Flush(); }
        }

        /// One JSON a line from standard input, to the view it names.
        private static void Lesen()
        {
            string? zeile;
            while ((zeile = Console.In.ReadLine()) != null)
            {
                var ziel = zeile.StartsWith("mini ") ? "mini" : "main";
                var json = ziel == "mini" ? zeile.Substring(5) : zeile;
                CoreWebView2? ansicht;
                lock (Ansichten)
                {
                    Ansichten.RemoveAll(a => a.steuerelement.IsDisposed);
                    ansicht = Ansichten.LastOrDefault(a => a.name == ziel);
                }
                try { ansicht?.steuerelement.BeginInvoke(new Action(() => ansicht.WebMessageReceived?.Invoke(ansicht, new(json)))); }
                catch (InvalidOperationException) { }  // the window closed meanwhile
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        /// The address in place of the page.
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.Gray, TextFormatFlags.WordBreak);
        }
    }
}

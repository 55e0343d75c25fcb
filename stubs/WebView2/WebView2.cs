/*
 * STAND-IN for the WebView2 WinForms control (Microsoft.Web.WebView2), not the product: the real
 * package compiles but cannot run here (it needs the Edge WebView2 runtime and a Windows loader
 * DLL). It keeps the namespaces Microsoft.Web.WebView2.WinForms and Microsoft.Web.WebView2.Core and
 * only the members WorkbenchForm calls. Compiled into the program from stubs/WebView2 (see
 * src/LANSARIA.Configurator.csproj); drop that line and add the real package to go back.
 *
 * It runs no script and shows no page:
 * - ExecuteScriptAsync answers "null" (what WebView2 answers for undefined).
 * - CapturePreviewAsync writes the control's own pixels as a PNG.
 * - Navigate records the address and raises NavigationCompleted on the UI thread; it succeeds when
 *   the file the address maps to (SetVirtualHostNameToFolderMapping) exists.
 * - No page runs, so the stand-in takes the page's side on the standard streams: each line read
 *   from standard input is raised as WebMessageReceived (on the UI thread) with that line as its
 *   JSON; a line that is not JSON is reported on standard error and dropped. Each message posted
 *   to the page (PostWebMessageAsJson) is written to standard output as one line. When standard
 *   input ends the page is gone: the stand-in closes the form that holds it.
 *
 *   (echo '{"id":1,"type":"ports.list","payload":{}}'; sleep 3) | xvfb-run -a mono LANSARIA.Configurator.exe
 */
using System.Drawing.Imaging;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = json;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
    }

    public sealed class CoreWebView2
    {
        private readonly Control _host;
        private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(Control host) => _host = host;

        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            _folders[hostName] = folderPath;

        public void Navigate(string uri)
        {
            Source = uri;
            var address = new Uri(uri);
            var ok = address.IsFile
                ? File.Exists(address.LocalPath)
                : _folders.TryGetValue(address.Host, out var folder)
                  && File.Exists(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/')));
            Post(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok)));
        }

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using var bitmap = new Bitmap(Math.Max(1, _host.Width), Math.Max(1, _host.Height));
            _host.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            return Task.CompletedTask;
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        /// <summary>Plays the page: standard input lines become WebMessageReceived until it ends.</summary>
        internal void StartPageSide()
        {
            new Thread(() =>
            {
                string? line;
                while ((line = Console.In.ReadLine()) is not null)
                {
                    if (line.Trim().Length == 0) continue;
                    try { using (JsonDocument.Parse(line)) { } }
                    catch (JsonException ex) { Console.Error.WriteLine("WebView2 stand-in: not JSON, dropped: " + ex.Message); continue; }
                    var json = line;
                    Post(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json)));
                }
                Post(() => _host.FindForm()?.Close());
            }) { IsBackground = true, Name = "WebView2 stand-in page" }.Start();
        }

        /// <summary>Runs the action on the control's thread; once the control is gone, it is dropped.</summary>
        private void Post(Action action)
        {
            try
            {
                if (!_host.IsDisposed) _host.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // disposed between the check and the call
            }
        }
    }

    public sealed class CoreWebView2Environment
    {
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2(this);
                CoreWebView2.StartPageSide();
            }
            return Task.CompletedTask;
        }
    }
}

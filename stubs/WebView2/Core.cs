/*
 * SUPLENTE del motor WebView2 (un navegador que aquí no existe): no es el paquete de Microsoft.
 * Solo lo que usa src/VentanaCaja.cs. Trae la página por HTTP sin dibujarla, y hace de «la página»
 * con la entrada y salida estándar: cada renglón con un objeto JSON llega como WebMessageReceived,
 * un renglón con una dirección es una navegación del usuario, y PostWebMessageAsJson sale en un
 * renglón. PrintAsync deja el documento en un archivo; los scripts dan "null".
 * Se compila en lugar del paquete con -p:Motor=stubs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string mensaje) : base(mensaje) { }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked,
        CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset,
        Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError
    }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
    public enum CoreWebView2PrintDialogKind { Browser, System }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>El lado de la página: de dónde llegan sus mensajes y a dónde van los del programa. Las pruebas ponen otros.</summary>
        public static TextReader Entrada = Console.In;
        public static TextWriter Salida = Console.Out;

        internal string CarpetaDatos;

        /// <summary>
        /// Does nothing here. In WebView2 it sets the folder from which the loader DLL is loaded.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }

        /// <summary>
        /// This stub ignores the browser folder and the options, and never throws
        /// WebView2RuntimeNotFoundException. WebView2 uses them to find the runtime and pass extra
        /// browser arguments, and throws that exception when no runtime is found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            var env = new CoreWebView2Environment { CarpetaDatos = userDataFolder };
            TextReader entrada = Entrada;
            new Thread(() =>
            {
                string l;
                while ((l = entrada.ReadLine()) != null)
                {
                    while (CoreWebView2.Oyente == null) Thread.Sleep(100);   // hasta que la caja escuche
                    CoreWebView2.Oyente.DeLaPagina(l.Trim());
                }
            }) { IsBackground = true, Name = "Página (entrada estándar)" }.Start();
            return Task.FromResult(env);
        }

        /// <summary>
        /// The window handle is ignored and nothing is hosted, whereas WebView2 creates its browser
        /// inside that window.
        /// </summary>
        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow) => Task.FromResult(new CoreWebView2Controller());

        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();
    }

    public class CoreWebView2Controller
    {
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// Empty here; in WebView2 Close shuts the browser down.
        /// </summary>
        public void Close() { }
    }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; } = true;
        public double MarginTop { get; set; } = 0.4;
        public double MarginBottom { get; set; } = 0.4;
        public double MarginLeft { get; set; } = 0.4;
        public double MarginRight { get; set; } = 0.4;
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        /// <summary>
        /// A fixed agent string, unlike WebView2, whose default is the browser's own user agent.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (suplente de WebView2)";
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json, string source) { WebMessageAsJson = json; Source = source; }
        public string WebMessageAsJson { get; }
        public string Source { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        public bool IsNewDocument { get; internal set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus error) { IsSuccess = ok; WebErrorStatus = error; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2
    {
        /// <summary>La vista que escucha los mensajes de la página (la última que se suscribió).</summary>
        internal static CoreWebView2 Oyente;

        readonly Control control;
        readonly CoreWebView2Environment env;
        string documento = "";
        EventHandler<CoreWebView2WebMessageReceivedEventArgs> mensajes;

        internal CoreWebView2(Control control, CoreWebView2Environment env) { this.control = control; this.env = env; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived
        {
            add { mensajes += value; Oyente = this; }
            remove { mensajes -= value; }
        }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        /// <summary>
        /// This stub never raises NewWindowRequested, PermissionRequested or ProcessFailed. In
        /// WebView2 the browser raises them for pop-ups, permission prompts and failed processes.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>
        /// Returns a fresh id but never runs the script, unlike WebView2, which runs it in every
        /// new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString());
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public void Navigate(string uri) { var _ = Ir(uri, null); }
        public void NavigateToString(string htmlContent) { var _ = Ir("about:blank", htmlContent); }
        public void Reload() { var _ = Ir(Source, Source.StartsWith("http") ? null : documento); }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (CoreWebView2Environment.Salida) { CoreWebView2Environment.Salida.WriteLine(webMessageAsJson); CoreWebView2Environment.Salida.Flush(); }
        }

        /// <summary>
        /// The settings are ignored and the result is always Succeeded. WebView2 prints to a
        /// printer and can report PrinterUnavailable or OtherError.
        /// </summary>
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            string carpeta = Path.Combine(env.CarpetaDatos ?? Path.GetTempPath(), "impresiones");
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Path.Combine(carpeta, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".html"), documento);
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }

        /// <summary>
        /// Shows nothing here; WebView2 opens the browser or system print dialog.
        /// </summary>
        public void ShowPrintUI(CoreWebView2PrintDialogKind kind) { }

        /// <summary>Un renglón de la página: un objeto JSON es un mensaje; una dirección, una navegación del usuario.</summary>
        internal void DeLaPagina(string linea)
        {
            if (linea.StartsWith("{"))
                control.BeginInvoke(new Action(() => mensajes?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(linea, Source))));
            else if (Uri.TryCreate(linea, UriKind.Absolute, out _))
                control.BeginInvoke(new Action(() => Navigate(linea)));
        }

        async Task Ir(string uri, string html)
        {
            var inicio = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, inicio);
            if (inicio.Cancel) return;
            var error = CoreWebView2WebErrorStatus.Unknown;
            if (html == null)
            {
                try { html = await Task.Run(() => Traer(uri)); }
                catch (WebException ex) { error = Error(ex.Status); }
                catch (Exception) { error = CoreWebView2WebErrorStatus.UnexpectedError; }
            }
            if (html != null)
            {
                documento = html;
                Source = uri;
                SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
                Match t = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                DocumentTitle = t.Success ? WebUtility.HtmlDecode(t.Groups[1].Value.Trim()) : uri;
                DocumentTitleChanged?.Invoke(this, null);
                control.Text = Source + "\n" + DocumentTitle;
                control.Invalidate();
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(html != null, error));
        }

        string Traer(string uri)
        {
            var pedido = (HttpWebRequest)WebRequest.Create(uri);
            pedido.UserAgent = Settings.UserAgent;
            pedido.Timeout = 15000;
            try
            {
                using (var r = pedido.GetResponse()) return new StreamReader(r.GetResponseStream()).ReadToEnd();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (var r = ex.Response) return new StreamReader(r.GetResponseStream()).ReadToEnd();   // la página de error del servidor también se muestra
            }
        }

        static CoreWebView2WebErrorStatus Error(WebExceptionStatus s)
        {
            switch (s)
            {
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ConnectionClosed: return CoreWebView2WebErrorStatus.ConnectionAborted;
                case WebExceptionStatus.ReceiveFailure: return CoreWebView2WebErrorStatus.ConnectionReset;
                case WebExceptionStatus.TrustFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                case WebExceptionStatus.SecureChannelFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }
}

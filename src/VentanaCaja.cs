/*
 * Hosts the point-of-sale web page in a full-screen form and prints its tickets silently. One
 * visible WebView2 shows the page, and a second hidden one loads and prints tickets; both share
 * one engine environment created in Iniciar when the form loads. A script injected into every
 * document posts messages back, and Mensaje dispatches them by their "tipo" field to printing, raw
 * ESC/POS sends, scale reads, licence and video settings, or window actions. Replies go back as
 * posted JSON that echoes the caller's id. Ticket printing and raw sends share one semaphore, so
 * they run one at a time; scale reads have their own semaphore.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ValtaVo
{
    /// <summary>
    /// La ventana de la caja: pantalla completa, con bandeja y una sola instancia.
    /// </summary>
    sealed class VentanaCaja : Form
    {
        /// <summary>
        /// Supplies the origin and the EsNuestro check, which decides navigation, permissions and
        /// which page messages are obeyed.
        /// </summary>
        readonly Config cfg;
        readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// The hidden print view, 420×900 at the form's origin, into which tickets are loaded
        /// before PrintAsync runs.
        /// </summary>
        readonly WebView2 imp = new WebView2 { Visible = false, Size = new Size(420, 900), Location = new Point(0, 0) };
        readonly NotifyIcon bandeja = new NotifyIcon();
        /// <summary>
        /// Shared by Imprimir and MandarEscpos, so a rendered ticket and a raw send to the printer
        /// or drawer never overlap.
        /// </summary>
        readonly SemaphoreSlim colaImpresion = new SemaphoreSlim(1, 1);
        /// <summary>
        /// 6 × 60 × 60 × 1000 = 21,600,000 ms, so the background update check runs every six hours.
        /// </summary>
        readonly System.Windows.Forms.Timer relojActualizar = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
        /// <summary>
        /// Created once in Iniciar; EsperarMotor, both EnsureCoreWebView2Async calls and
        /// CreatePrintSettings all depend on it.
        /// </summary>
        CoreWebView2Environment env;
        EventWaitHandle mostrar;
        /// <summary>
        /// Set before every programmatic Close so that AlCerrar does not ask for confirmation a
        /// second time.
        /// </summary>
        bool saliendo;
        /// <summary>
        /// Last register page address matched in SourceChanged, without a trailing slash; it is
        /// kept on disk so the offline page can offer it.
        /// </summary>
        string ultimaCaja;
        /// <summary>
        /// Non-null only while the welcome form is open, so a "licencia" message can refresh it.
        /// </summary>
        Bienvenida bienvenida;
        /// <summary>
        /// Default target for ESC/POS bytes; ElegirImpresora replaces it, and a message may
        /// override it for one job.
        /// </summary>
        DestinoImpresora destino = DestinoImpresora.Leer();
        readonly AgenteVideo video = new AgenteVideo();
        ConfigBascula bascula = ConfigBascula.Leer();
        readonly SemaphoreSlim colaBascula = new SemaphoreSlim(1, 1);   // la báscula va de una en una

        static string ArchivoUltimaCaja { get { return Path.Combine(Program.Carpeta, "ultima-caja.txt"); } }

        // Se inyecta en cada documento: los tickets (58 u 80 mm) se mandan a imprimir en silencio y, en las pantallas
        // sin la barra de la caja, van flotando los botones de minimizar y cerrar.
        const string ScriptCaja = @"(() => {
  if (window.__valtaVo) return; window.__valtaVo = true;
  let host = null;
  try { host = window.top.chrome && window.top.chrome.webview; } catch (e) { host = null; }
  if (!host) return;
  const original = window.print.bind(window);
  const esTicket = () => { try { return /size:\s*(58|80)mm/i.test([...document.querySelectorAll('style')].map((s) => s.textContent).join(' ')); } catch (e) { return false; } };
  window.print = function () {
    if (!esTicket()) return original();
    const real = location.protocol === 'http:' || location.protocol === 'https:';
    let base = real ? location.href : ''; if (!base) { try { base = window.top.location.origin + '/'; } catch (e) { } }
    host.postMessage({ tipo: 'imprimir', url: null, html: '<!doctype html>' + document.documentElement.outerHTML, base: base });
  };
  // Pantalla completa sin botones de minimizar ni cerrar: en las pantallas sin la barra de la caja (entrada, cajeros) van flotando
  if (window.top === window) document.addEventListener('DOMContentLoaded', () => {
    if (document.getElementById('pv-cerrar-programa')) return;
    const caja = document.createElement('div');
    caja.style.cssText = 'position:fixed;right:14px;bottom:14px;z-index:99999;display:flex;gap:8px';
    const boton = (texto, tipo) => {
      const b = document.createElement('button');
      b.type = 'button'; b.textContent = texto;
      b.style.cssText = 'font:14px sans-serif;padding:8px 14px;border-radius:10px;border:1px solid #cfd6dc;background:#fff;color:#333;cursor:pointer;box-shadow:0 2px 10px rgba(0,0,0,.15)';
      b.addEventListener('click', () => host.postMessage({ tipo: tipo }));
      caja.appendChild(b);
    };
    boton('– Minimizar', 'minimizar');
    boton('⏻ Cerrar VALTAVO', 'cerrar-programa');
    document.body.appendChild(caja);
  });
})();";

        public VentanaCaja(Config cfg)
        {
            this.cfg = cfg;
            Text = "VALTAVO";
            Icon = Program.Icono();
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 800);
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            Resize += (s, e) => AjustarZoom();
            BackColor = Color.White;
            Controls.Add(imp);
            Controls.Add(web);

            // Any read failure leaves ultimaCaja null, and the offline page then shows no button
            // to open the register.
            try { ultimaCaja = File.Exists(ArchivoUltimaCaja) ? File.ReadAllText(ArchivoUltimaCaja).Trim() : null; }
            catch { /* nada */ }

            ArmarBandeja();

            // Iniciar runs on Load, once the window handle exists, because EsperarMotor creates
            // its probe controller on that handle.
            Load += async (s, e) => await Iniciar();
            // Se abre escondida fuera de la pantalla y sale a pantalla completa cuando se cierra la bienvenida.
            Rectangle pantalla = Screen.PrimaryScreen.Bounds;
            WindowState = FormWindowState.Normal;
            StartPosition = FormStartPosition.Manual;
            // -32000 places the form off screen, sized like the primary screen, so it can be
            // prepared without being seen behind the welcome form.
            Bounds = new Rectangle(-32000, -32000, pantalla.Width, pantalla.Height);
            Shown += (s, e) =>
            {
                bienvenida = new Bienvenida(DatosLicencia.Leer());
                // When the welcome closes, the form moves back onto the primary screen and is
                // maximised; a failure to focus the page is ignored.
                bienvenida.FormClosed += (s2, e2) =>
                {
                    bienvenida = null;
                    Location = pantalla.Location;
                    WindowState = FormWindowState.Maximized;
                    Activate();
                    try { web.Focus(); } catch { }
                };
                bienvenida.Show();
                Program.Log("Bienvenida en pantalla en " + bienvenida.Bounds);
            };
            FormClosing += AlCerrar;

            // Each tick starts a silent check; a notice appears only when an update has been
            // prepared.
            relojActualizar.Tick += async (s, e) => await RevisarActualizacion(false);
            relojActualizar.Start();

            // Un segundo «VALTAVO» no abre otra ventana: despierta esta.
            mostrar = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\VALTAVO-mostrar");
            // The event is auto-reset, so each Set releases one WaitOne and queues one Restaurar
            // on the UI thread. The thread is a background thread, so it never keeps the process
            // alive. BeginInvoke fails once the handle is gone, and that failure is swallowed.
            new Thread(() =>
            {
                while (true)
                {
                    mostrar.WaitOne();
                    try { BeginInvoke(new Action(Restaurar)); }
                    catch { /* sin ventana */ }
                }
            }) { IsBackground = true }.Start();
        }

        async Task Iniciar()
        {
            try
            {
                // Must run before any environment is created. The data folder "webview" under the
                // program folder is shared by both views.
                CoreWebView2Environment.SetLoaderDllFolderPath(Program.CarpetaLoader());
                var opciones = new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required");     // los videos corren solos
                // El motor guarda sus datos en la carpeta «webview» del programa.
                env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Carpeta, "webview"), opciones);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Whichever answer is given, the program closes with saliendo set, because nothing
                // can run without the runtime.
                if (MessageBox.Show("Falta el componente «Microsoft Edge WebView2» de Windows, que usa VALTAVO.\n\n" +
                        "¿Abrir la página de Microsoft para instalarlo? Después vuelve a abrir VALTAVO.", "VALTAVO",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    Program.AbrirFuera("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                saliendo = true;
                Close();
                return;
            }

            // Se espera a que el motor quede libre, avisando mientras tanto.
            CoreWebView2Controller motor = await EsperarMotor();
            // A null controller means 45 seconds passed without the engine accepting a new
            // controller.
            if (motor == null)
            {
                MessageBox.Show(this, "La caja no pudo abrir porque el programa anterior no terminó de cerrarse.\n\n" +
                    "Reinicia esta computadora y vuelve a abrir VALTAVO. Tus ventas están guardadas.",
                    "VALTAVO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                saliendo = true;
                Close();           // es una ventana toda negra sin nada: mejor un aviso que dejarla colgada
                return;
            }
            // Both views attach to the same environment, so they share its user data and browser
            // process.
            await web.EnsureCoreWebView2Async(env);
            await imp.EnsureCoreWebView2Async(env);
            // El controlador que solo servía para esperar al motor ya no hace falta.
            try { motor.Close(); } catch { /* nada */ }
            // First effective zoom call: every earlier Resize call returned early because
            // CoreWebView2 was still null.
            AjustarZoom();

            video.Arrancar();   // el agente de la cámara: si quedó ligada, el programa las baja solo

            CoreWebView2 w = web.CoreWebView2;
            // These settings keep the page kiosk-like: no developer tools, no browser shortcut
            // keys, no status bar and no autofill or password saving.
            w.Settings.AreDevToolsEnabled = false;
            w.Settings.AreBrowserAcceleratorKeysEnabled = false;
            w.Settings.IsStatusBarEnabled = false;
            w.Settings.IsGeneralAutofillEnabled = false;
            w.Settings.IsPasswordAutosaveEnabled = false;
            // Appends the program name and version to the engine's own user agent string, so every
            // request carries them.
            w.Settings.UserAgent = w.Settings.UserAgent + " VALTAVO/" + Program.VersionTexto + " (Windows)";

            // Registered before the first Navigate, so it runs in the login page and every later
            // document, frames included.
            await w.AddScriptToExecuteOnDocumentCreatedAsync(ScriptCaja);
            w.WebMessageReceived += Mensaje;
            w.NavigationStarting += (s, e) =>
            {
                // Any address outside our origin is cancelled here and handed to the system's
                // default handler instead.
                if (!cfg.EsNuestro(e.Uri)) { e.Cancel = true; Program.AbrirFuera(e.Uri); }
            };
            w.NewWindowRequested += (s, e) =>
            {
                // Only foreign pop-ups are taken over; same-origin ones fall through to WebView2's
                // default new-window handling.
                if (!cfg.EsNuestro(e.Uri)) { e.Handled = true; Program.AbrirFuera(e.Uri); }
            };
            w.PermissionRequested += (s, e) =>
                e.State = cfg.EsNuestro(e.Uri) ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            w.DocumentTitleChanged += (s, e) =>
            {
                string t = w.DocumentTitle;
                // An empty title or one starting with "http" becomes "VALTAVO"; a title like
                // "Ventas" becomes "Ventas · VALTAVO".
                Text = string.IsNullOrWhiteSpace(t) || t.StartsWith("http") ? "VALTAVO"
                    : t.Contains("VALTAVO") ? t : t + " · VALTAVO";
            };
            w.SourceChanged += (s, e) =>
            {
                // Matches scheme, host, /rfcs/, digits and /pdv, with an optional trailing slash.
                // The capture drops that slash, and the file is rewritten only when the value
                // changes.
                Match m = Regex.Match(w.Source ?? "", @"^(https?://[^/]+/rfcs/\d+/pdv)/?$");
                if (m.Success && m.Groups[1].Value != ultimaCaja)
                {
                    ultimaCaja = m.Groups[1].Value;
                    try { File.WriteAllText(ArchivoUltimaCaja, ultimaCaja); } catch { }
                }
            };
            w.NavigationCompleted += (s, e) =>
            {
                var err = e.WebErrorStatus;
                // Only these connectivity errors switch to the offline page; other failed
                // navigations leave the page as WebView2 shows it.
                if (!e.IsSuccess && (err == CoreWebView2WebErrorStatus.CannotConnect ||
                                     err == CoreWebView2WebErrorStatus.ConnectionAborted ||
                                     err == CoreWebView2WebErrorStatus.ConnectionReset ||
                                     err == CoreWebView2WebErrorStatus.Disconnected ||
                                     err == CoreWebView2WebErrorStatus.HostNameNotResolved ||
                                     err == CoreWebView2WebErrorStatus.ServerUnreachable ||
                                     err == CoreWebView2WebErrorStatus.Timeout))
                    SinInternet();
            };
            w.ProcessFailed += (s, e) =>
            {
                Program.Log("El motor de la caja se cerró: " + e.ProcessFailedKind);
                // After a browser process failure the page is reloaded in place; an exception from
                // Reload is ignored.
                try { w.Reload(); } catch { }
            };

            CoreWebView2 n = imp.CoreWebView2;
            n.Settings.AreDevToolsEnabled = false;
            // Ticket pages that call print on load do nothing here; printing in this view happens
            // only through PrintAsync in Imprimir.
            await n.AddScriptToExecuteOnDocumentCreatedAsync("window.print = function () {};");

            if (Program.Tiene(Environment.GetCommandLineArgs(), "--actualizado"))
                Globo("VALTAVO se actualizó a la versión " + Program.VersionTexto + ".", false);

            // The prefix is matched case-insensitively. Substring(8) drops "--abrir=" and keeps
            // the slash, so "--abrir=/ventas" opens origin + "/ventas"; without the argument,
            // /login opens.
            string abrir = Array.Find(Environment.GetCommandLineArgs(), a => a.StartsWith("--abrir=/", StringComparison.OrdinalIgnoreCase));
            w.Navigate(cfg.Origen + (abrir != null ? abrir.Substring(8) : "/login"));

            // Started without awaiting, so the first page load is not held up; the result appears
            // only as a tray balloon.
            RevisarActualizacion(false);
        }

        /// <summary>Crea el controlador del motor, reintentando hasta 45 s mientras el de la caja anterior siga ocupado.
        /// Mientras tanto pone un aviso y, pasados 8 s, cierra los motores que dejó la caja anterior.</summary>
        async Task<CoreWebView2Controller> EsperarMotor()
        {
            // At most one controller attempt is pending at a time. Each pass waits up to one
            // second for it. For example, an attempt failing at 0.3 s shows the notice at once,
            // pauses 700 ms and retries; past 8 s the old engines are killed once; at 45 s a
            // pending attempt is abandoned.
            var reloj = Stopwatch.StartNew();
            Label aviso = null;
            bool limpiado = false;
            Task<CoreWebView2Controller> intento = null;
            try
            {
                while (reloj.Elapsed.TotalSeconds < 45)
                {
                    // Se espera al intento hasta un segundo; si ya terminó, se mira su resultado.
                    if (intento == null) intento = env.CreateCoreWebView2ControllerAsync(Handle);
                    // WhenAny never throws; an attempt's failure surfaces only when it is awaited
                    // below.
                    await Task.WhenAny(intento, Task.Delay(1000));
                    if (intento.IsCompleted)
                    {
                        try
                        {
                            var ok = await intento;
                            ok.IsVisible = false;                    // solo sirve para esperar al motor; no se ve
                            if (aviso != null) Program.Log($"El motor quedó libre a los {reloj.Elapsed.TotalSeconds:0} s");
                            return ok;
                        }
                        catch (Exception ex)
                        {
                            // Failures are logged only until the notice is up, which keeps
                            // repeated retries out of the log.
                            if (aviso == null) Program.Log("El motor está ocupado, se reintenta: " + ex.Message);
                            intento = null;                                   // se reintenta con uno nuevo
                        }
                    }

                    // The notice appears as soon as one attempt has failed, or once a slow attempt
                    // passes 5 s.
                    if (aviso == null && (intento == null || reloj.Elapsed.TotalSeconds > 5))
                    {
                        aviso = new Label
                        {
                            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                            Font = new Font("Segoe UI", 18F), BackColor = Color.White,
                            Text = "Abriendo la caja…\nUn momento, se está terminando de cerrar la anterior."
                        };
                        Controls.Add(aviso);
                        aviso.BringToFront();
                    }
                    if (!limpiado && reloj.Elapsed.TotalSeconds > 8)
                    {
                        limpiado = true;
                        // Killing runs on a pool thread, because the process query can take a
                        // while and would freeze the window.
                        await Task.Run(CerrarMotoresViejos);
                    }
                    // A short pause between failed attempts prevents a tight retry loop.
                    if (intento == null) await Task.Delay(700);
                }
                Program.Log("El motor no quedó libre en 45 s");
                return null;
            }
            finally
            {
                // The notice is removed on every exit path, whether the result is success or null.
                if (aviso != null) { Controls.Remove(aviso); aviso.Dispose(); }
            }
        }

        /// <summary>Cierra los procesos del motor con la carpeta de este programa que arrancaron antes que él.</summary>
        static void CerrarMotoresViejos()
        {
            try
            {
                string carpeta = Path.Combine(Program.Carpeta, "webview");
                // The cutoff time: only engine processes started before this program are killed,
                // so those this instance launched survive.
                DateTime inicio = Process.GetCurrentProcess().StartTime;
                using (var buscador = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='msedgewebview2.exe'"))
                {
                    foreach (ManagementObject mo in buscador.Get())
                    {
                        // A process whose command line cannot be read becomes "" and is skipped,
                        // as is any process whose command line does not mention this program's
                        // data folder.
                        if ((Convert.ToString(mo["CommandLine"]) ?? "").IndexOf(carpeta, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        try
                        {
                            // A process that exits or refuses access between the query and the
                            // kill is skipped without stopping the loop.
                            using (Process p = Process.GetProcessById(Convert.ToInt32(mo["ProcessId"])))
                            {
                                if (p.StartTime >= inicio) continue;
                                p.Kill();
                                Program.Log("Se cerró un motor que dejó la caja anterior: " + p.Id);
                            }
                        }
                        catch { /* ya no está */ }
                    }
                }
            }
            catch (Exception ex) { Program.Log("Sin revisar motores anteriores: " + ex.Message); }
        }

        // --- zoom: la caja se dibuja para 1600×900 lógicos, entre 80 % y 160 % --------------------
        void AjustarZoom()
        {
            // Skips the call before the engine exists, while minimised, or when the client area is
            // under 100 px wide.
            if (web.CoreWebView2 == null || WindowState == FormWindowState.Minimized || ClientSize.Width < 100) return;
            // Converts device pixels to logical ones: 144 DPI gives a factor of 1.5.
            double pul; using (Graphics g = CreateGraphics()) pul = g.DpiX / 96.0;   // DeviceDpi no existe en Mono
            double logW = ClientSize.Width / pul, logH = ClientSize.Height / pul;
            // The smaller fit wins, clamped to 0.8–1.6. For example, 1366×768 at 96 DPI gives
            // min(0.854, 0.853) = 0.853; 1920×1080 at 144 DPI is 1280×720 logical, which gives
            // 0.8.
            double z = Math.Max(0.8, Math.Min(1.6, Math.Min(logW / 1600, logH / 900)));
            // 0.853 × 20 = 17.07, which rounds to 17, giving 0.85.
            z = Math.Round(z * 20) / 20;                       // pasos de 5 % para no repintar por nada
            if (Math.Abs(web.ZoomFactor - z) > 0.01)
            {
                web.ZoomFactor = z;
                Program.Log($"Zoom {z:P0} para {logW:0}×{logH:0}");
            }
        }

        // --- sin conexión -----------------------------------------------------

        void SinInternet()
        {
            // The offline button appears only if a register page was visited before; it navigates
            // straight to that saved address.
            string extra = string.IsNullOrEmpty(ultimaCaja) ? "" :
                "<button onclick=\"location.href='" + ultimaCaja + "'\">Abrir la caja sin conexión</button>";
            // Built as a string document; its buttons post "reintentar", "minimizar" and
            // "cerrar-programa" back to Mensaje.
            web.CoreWebView2.NavigateToString(@"<!doctype html><html lang='es'><head><meta charset='utf-8'><title>Sin conexión</title>
<style>body{font:16px 'Segoe UI',sans-serif;background:#f4f6fb;color:#1f2937;display:flex;align-items:center;justify-content:center;height:100vh;margin:0}
.c{background:#fff;border-radius:14px;padding:2rem 2.4rem;box-shadow:0 8px 30px #0001;max-width:520px;text-align:center}
button{font:inherit;padding:.7rem 1.3rem;border-radius:10px;border:0;background:#0b5cad;color:#fff;margin:.4rem;cursor:pointer}
button.b{background:#e5e7eb;color:#111}</style></head><body><div class='c'><h2>📴 No hay conexión con el servidor</h2>
<p>Revisa el internet de esta computadora. Si la caja ya se había abierto antes en este equipo, puedes seguir vendiendo sin conexión: todo se sube solo al volver el internet.</p>
" + extra + @"<button class='b' onclick=""chrome.webview.postMessage({tipo:'reintentar'})"">Reintentar</button>
<p><button class='b' onclick=""chrome.webview.postMessage({tipo:'minimizar'})"">– Minimizar</button><button class='b' onclick=""chrome.webview.postMessage({tipo:'cerrar-programa'})"">⏻ Cerrar VALTAVO</button></p></div></body></html>");
        }

        // --- mensajes de la pantalla de la caja -------------------------------

        void Mensaje(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> d;
            // The 8 × 1024 × 1024 = 8,388,608-character limit leaves room for whole-page HTML from
            // a print. Malformed JSON, or anything that is not an object, is dropped silently.
            try { d = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            // A message without "tipo" gets "" and falls through to no action.
            string tipo = d.TryGetValue("tipo", out object t) ? Convert.ToString(t) : "";

            // El «reintentar» viene de una página que no es nuestra (la del aviso): vale solo para volver al login.
            if (tipo == "reintentar") { web.CoreWebView2.Navigate(cfg.Origen + "/login"); return; }
            // Every message type below this point is obeyed only when it comes from our origin.
            if (!cfg.EsNuestro(e.Source)) return;

            if (tipo == "impresora?") { AvisarImpresora(); return; }
            if (tipo == "escpos") { MandarEscpos(d); return; }
            if (tipo == "peso?") { LeerPeso(d); return; }
            // The licence is saved first, then read back so the open welcome form shows exactly
            // what was stored.
            if (tipo == "licencia") { DatosLicencia.Guardar(d); bienvenida?.Actualizar(DatosLicencia.Leer()); return; }

            // El video de la caja: se liga con el NVR y, al guardar, el programa arranca el agente de las cámaras.
            if (tipo == "video-agente")
            {
                var v = ConfigVideo.Leer();
                // Trailing slashes are trimmed from the server address before it is saved.
                v.Servidor = Convert.ToString(d["servidor"]).TrimEnd('/');
                v.Nombre = Convert.ToString(d["nombre"]);
                v.Llave = Convert.ToString(d["llave"]);
                v.Guardar();
                video.Recargar(v);
                Program.Log("Video: ligado como agente de " + v.Nombre);
                // Queued with BeginInvoke so the modal dialog opens after this handler returns,
                // not inside the message callback.
                BeginInvoke(new Action(ElegirVideo));    // sale la cámara ahora mismo, sin reiniciar
                return;
            }

            if (tipo == "abrir-impresora") { BeginInvoke(new Action(ElegirImpresora)); return; }
            if (tipo == "abrir-bascula") { BeginInvoke(new Action(ElegirBascula)); return; }
            if (tipo == "abrir-video") { BeginInvoke(new Action(ElegirVideo)); return; }
            // Confirms first, then sets saliendo so AlCerrar closes without a second question.
            if (tipo == "cerrar-programa") { if (Confirmar()) { saliendo = true; Close(); } return; }
            if (tipo == "minimizar") { BeginInvoke(new Action(() => WindowState = FormWindowState.Minimized)); return; }

            if (tipo != "imprimir") return;
            // Values that are not strings become null through the "as string" casts.
            string url = d.TryGetValue("url", out object u) ? u as string : null;
            string html = d.TryGetValue("html", out object h) ? h as string : null;
            string bas = d.TryGetValue("base", out object b) ? b as string : null;
            // A url outside our origin aborts the print; the injected script always sends a null
            // url and the full HTML instead.
            if (url != null && !cfg.EsNuestro(url)) return;        // un documento que no es nuestro, ni se toca
            Program.Log("Imprimir ticket en silencio: " + (url ?? $"documento de {html?.Length ?? 0} caracteres"));
            // Not awaited: the job waits its turn on colaImpresion while further messages keep
            // being handled.
            Imprimir(url, html, bas);
        }

        /// <summary>Le avisa a la pantalla cuál impresora es la de la caja y si hay báscula, para el mensaje y para poder o no ponerla a pesar.</summary>
        void AvisarImpresora()
        {
            try
            {
                var ser = new JavaScriptSerializer();
                // The printer and the scale are announced in two separate messages; if the view is
                // not ready, both are skipped.
                web.CoreWebView2?.PostWebMessageAsJson(ser.Serialize(new Dictionary<string, object>
                {
                    ["tipo"] = "impresora", ["impresora"] = destino.ParaLaCaja()
                }));
                web.CoreWebView2?.PostWebMessageAsJson(ser.Serialize(new Dictionary<string, object>
                {
                    ["tipo"] = "bascula", ["bascula"] = bascula.ParaLaCaja()
                }));
            }
            catch { /* nada */ }
        }

        async Task MandarEscpos(Dictionary<string, object> d)
        {
            // The page's id is echoed in the reply, 0 when absent, so the page can match answers
            // to requests.
            object id = d.TryGetValue("id", out object i) ? i : 0;
            string error = null;
            await colaImpresion.WaitAsync();       // el ticket y el cajón no se cruzan entre ellos
            try
            {
                // A missing "datos" field or bad Base64 throws, and the failure is reported back
                // as the error text.
                byte[] bytes = Convert.FromBase64String(Convert.ToString(d["datos"]));
                var reloj = Stopwatch.StartNew();
                // A "destino" object in the message targets another printer for this job only; the
                // saved destino is left as it is.
                DestinoImpresora a = d.TryGetValue("destino", out object x) && x is Dictionary<string, object> xd
                    ? DestinoImpresora.Otra(xd) : destino;
                // The send runs on a pool thread, so a slow port does not freeze the window.
                await Task.Run(() => a.Mandar(bytes));
                Program.Log($"Directo a {a.Texto}: {bytes.Length} bytes en {reloj.ElapsedMilliseconds} ms");
            }
            catch (Exception ex) { error = ex.Message; Program.Log("ESC/POS: " + ex.Message); }
            finally { colaImpresion.Release(); }
            // The reply is always posted, ok or not, after the semaphore is released.
            try
            {
                web.CoreWebView2?.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    ["tipo"] = "escpos-hecho", ["id"] = id, ["ok"] = error == null, ["error"] = error
                }));
            }
            catch { /* nada */ }
        }

        /// <summary>El peso, leído ahí mismo en el puerto de la báscula. Sin báscula vuelve vacío y la pantalla no pone nada.</summary>
        async Task LeerPeso(Dictionary<string, object> d)
        {
            object id = d.TryGetValue("id", out object i) ? i : 0;
            string texto = null, error = null;
            // Reads are serialised, so two weighings never use the port at the same time.
            await colaBascula.WaitAsync();
            try { texto = await Task.Run(() => bascula.LeerTexto()); }
            catch (Exception ex) { error = ex.Message; Program.Log("Báscula: " + ex.Message); }
            finally { colaBascula.Release(); }
            try
            {
                // Same reply shape as escpos-hecho, with the scale's text; the text is null when
                // the read failed.
                web.CoreWebView2?.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    ["tipo"] = "peso", ["id"] = id, ["ok"] = error == null, ["texto"] = texto, ["error"] = error
                }));
            }
            catch { /* nada */ }
        }

        void ElegirBascula()
        {
            // The window is restored first, so the modal dialog has a visible owner.
            Restaurar();
            using (var v = new VentanaBascula(bascula))
            {
                // Cancelling, or a dialog that returns no choice, keeps the current scale.
                if (v.ShowDialog(this) != DialogResult.OK || v.Elegida == null) return;
                bascula = v.Elegida;
                Program.Log("Báscula: " + (bascula.Configurada ? bascula.Puerto : "ninguna"));
                // Tells the page again, so it can enable or disable weighing right away.
                AvisarImpresora();
                Globo(bascula.Configurada ? "Báscula en " + bascula.Puerto + ": la caja ya toma el peso de ahí." : "Sin báscula en esta computadora.");
            }
        }

        void ElegirVideo()
        {
            Restaurar();
            using (var v = new VentanaVideo(video))
            {
                if (v.ShowDialog(this) != DialogResult.OK || v.Guardada == null) return;
                // The agent is reloaded with the saved settings; cancelling leaves it untouched.
                video.Recargar(v.Guardada);
                Globo("Video de la caja: el programa ya baja los videos del NVR " + v.Guardada.Nvr + ".");
            }
        }

        void ElegirImpresora()
        {
            Restaurar();
            using (var v = new VentanaImpresora(destino))
            {
                if (v.ShowDialog(this) != DialogResult.OK || v.Elegido == null) return;
                // Only the in-memory target changes here, and the page is told about it next.
                destino = v.Elegido;
                Program.Log("Impresora de tickets: " + destino.Texto);
                AvisarImpresora();
                Globo("Impresora de tickets: " + destino.Texto + ". Los tickets y el cajón salen directo.");
            }
        }

        /// <summary>El ticket se carga en el WebView2 escondido y se imprime en silencio en la impresora predeterminada,
        /// con el ancho leído del propio ticket (58 u 80 mm) y el alto medido del documento, para cortar la hoja donde acaba.</summary>
        async Task Imprimir(string url, string html, string baseUrl)
        {
            // Holding the semaphore for the whole job keeps a second ticket from replacing this
            // document in the shared print view.
            await colaImpresion.WaitAsync();       // si se lanza otro mientras sale este, espera su turno y no pisa este documento
            try
            {
                var ni = imp.CoreWebView2;
                // Se espera a que el documento termine de cargar antes de mandar a imprimir.
                var listo = new TaskCompletionSource<bool>();
                // TrySetResult ignores later completions, and the handler is attached before
                // navigating, so a fast load cannot be missed.
                EventHandler<CoreWebView2NavigationCompletedEventArgs> fin = (s, e) => listo.TrySetResult(e.IsSuccess);
                ni.NavigationCompleted += fin;
                // Con dirección se navega a ella; si no, va el documento entero y, si trae base, se le pone un <base>
                // para que encuentre sus imágenes y estilos.
                if (url != null)
                    ni.Navigate(url);
                else
                {
                    string doc = html ?? "";
                    // Inserts a base element right after the head tag, so relative images and
                    // styles resolve against the page that sent the ticket.
                    if (!string.IsNullOrEmpty(baseUrl)) doc = Regex.Replace(doc,
                        @"<head([^>]*)>", "<head$1><base href=\"" + baseUrl + "\">", RegexOptions.IgnoreCase);
                    ni.NavigateToString(doc);
                }
                // Gives up after 20 s, or on a failed load, and asks the user to reprint from the
                // day's sales.
                bool cargado = await Task.WhenAny(listo.Task, Task.Delay(20000)) == listo.Task && listo.Task.Result;
                ni.NavigationCompleted -= fin;
                if (!cargado)
                {
                    Globo("No se pudo preparar el ticket para imprimir. Reimprímelo desde «Ventas del día».", true);
                    return;
                }
                // Un instante para que termine de acomodarse antes de medir la hoja.
                await Task.Delay(350);
                CoreWebView2PrintSettings ps = env.CreatePrintSettings();
                ps.ShouldPrintBackgrounds = true;        // fondos y colores, como en la térmica
                ps.ShouldPrintHeaderAndFooter = false;     // ni fecha ni título arriba o abajo
                // Zero margins and no header or footer, so the paper holds only the ticket.
                ps.MarginTop = ps.MarginBottom = ps.MarginLeft = ps.MarginRight = 0;
                try
                {
                    // El ancho se lee del propio ticket; sin indicación, 80 mm.
                    int anchoMm = 80;
                    // The script result is JSON-encoded text, which the size regex still matches;
                    // without a match the width stays at 80 mm.
                    Match esTicket = Regex.Match(await ni.ExecuteScriptAsync(
                        "[...document.querySelectorAll('style')].map(s => s.textContent).join(' ')"), @"size:\s*(58|80)mm");
                    if (esTicket.Success) anchoMm = int.Parse(esTicket.Groups[1].Value);
                    // Body height plus its top and bottom margins, in CSS pixels, rounded up.
                    string alto = await ni.ExecuteScriptAsync(
                        "(() => { const b = document.body, s = getComputedStyle(b); return Math.ceil(b.getBoundingClientRect().height + (parseFloat(s.marginTop) || 0) + (parseFloat(s.marginBottom) || 0)); })()");
                    // Page size is set only when a positive height parses; otherwise, width
                    // included, the printer's default size applies.
                    if (double.TryParse(alto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double px) && px > 0)
                    {
                        // Millimetres to inches: 80 / 25.4 ≈ 3.15 in, and 58 / 25.4 ≈ 2.28 in.
                        ps.PageWidth = anchoMm / 25.4;
                        // El alto del documento más 0.3 pulgadas, entre 2 y 200.
                        ps.PageHeight = Math.Max(2.0, Math.Min(200.0, px / 96.0 + 0.3));
                        Program.Log($"Página del ticket: {anchoMm} mm × {ps.PageHeight * 25.4:0} mm");
                    }
                }
                catch (Exception ex) { Program.Log("Tamaño del ticket: " + ex.Message); }   // a falta del alto, el tamaño predeterminado
                // No printer name is set, so the job goes to the system's default printer.
                CoreWebView2PrintStatus r = await ni.PrintAsync(ps);
                Program.Log("Ticket impreso: " + r);
                // An unavailable printer only warns; any other failure opens the system print
                // dialog so the ticket is not lost.
                if (r == CoreWebView2PrintStatus.PrinterUnavailable)
                    Globo("La impresora predeterminada no está disponible: revisa que esté encendida y conectada.", true);
                else if (r != CoreWebView2PrintStatus.Succeeded)
                    ni.ShowPrintUI(CoreWebView2PrintDialogKind.System);  // sin impresora en silencio no se pierde el ticket: se ofrece el cuadro
            }
            catch (Exception ex) { Program.Log("Impresión: " + ex); Globo("No se pudo imprimir el ticket: " + ex.Message, true); }
            finally { colaImpresion.Release(); }
        }

        // --- bandeja -------------------------------------------------------------

        void ArmarBandeja()
        {
            // The tray menu reaches the same dialogs as the page messages and stays available
            // while the window is minimised.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Mostrar la caja", null, (s, e) => Restaurar());
            menu.Items.Add("Recargar la caja", null, (s, e) => { try { web.CoreWebView2?.Reload(); } catch { } });
            menu.Items.Add("Impresora de tickets…", null, (s, e) => ElegirImpresora());
            menu.Items.Add("Báscula…", null, (s, e) => ElegirBascula());
            menu.Items.Add("Video de la caja…", null, (s, e) => ElegirVideo());
            // Starts from the current startup setting; when changing it fails, the message appears
            // as a warning balloon.
            var alEncender = new ToolStripMenuItem("Abrir al encender Windows")
            {
                Checked = Instalador.AlEncender, CheckOnClick = true
            };
            alEncender.CheckedChanged += (s, e) =>
            {
                try { Instalador.AlEncender = alEncender.Checked; }
                catch (Exception ex) { Globo(ex.Message, true); }
            };
            menu.Items.Add(alEncender);
            // The manual check also reports when no update is available.
            menu.Items.Add("Buscar actualización", null, async (s, e) => await RevisarActualizacion(true));
            menu.Items.Add("Abrir la carpeta de VALTAVO", null, (s, e) => Program.AbrirFuera(Program.Carpeta));
            menu.Items.Add(new ToolStripSeparator());
            // A disabled item that only shows the running version.
            menu.Items.Add(new ToolStripMenuItem("Versión " + Program.VersionTexto) { Enabled = false });
            menu.Items.Add("Cerrar VALTAVO", null, (s, e) => { if (Confirmar()) { saliendo = true; Close(); } });

            bandeja.Icon = Program.Icono();
            bandeja.Text = "VALTAVO " + Program.VersionTexto;
            bandeja.ContextMenuStrip = menu;
            bandeja.Visible = true;
            bandeja.DoubleClick += (s, e) => Restaurar();
        }

        // La actualización se prepara en segundo plano y se instala la próxima vez que se abre la caja.
        async Task RevisarActualizacion(bool avisarSiNoHay)
        {
            // A null result means no new version has been prepared.
            Version lista = await Actualizador.PrepararEnSegundoPlano(cfg);
            if (lista != null)
                Globo($"La versión {lista} de VALTAVO ya está lista: se instala sola la próxima vez que abras la caja.");
            else if (avisarSiNoHay)
                Globo("Tienes la versión más reciente (" + Program.VersionTexto + ").");
        }

        void Globo(string texto, bool error = false)
        {
            // Desde otro hilo se pasa al de la ventana; si ya no hay ventana, se omite el aviso.
            try
            {
                // Calls from other threads are re-posted to the UI thread; the balloon shows for
                // 6000 ms with a warning or info icon.
                if (InvokeRequired) { BeginInvoke(new Action(() => Globo(texto, error))); return; }
                bandeja.ShowBalloonTip(6000, "VALTAVO", texto, error ? ToolTipIcon.Warning : ToolTipIcon.Info);
            }
            catch { /* sin ventana: se omite el aviso */ }
        }

        void Restaurar()
        {
            // Used from the tray, the second-launch signal and before every dialog.
            WindowState = FormWindowState.Maximized;
            Show();
            Activate();
            TopMost = true;            // para traerla al frente aunque el sistema no deje
            TopMost = false;
        }

        bool Confirmar()
        {
            // No is the default button, so pressing Enter does not close the program.
            return MessageBox.Show(this, "¿Cerrar VALTAVO?", "VALTAVO", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        void AlCerrar(object sender, FormClosingEventArgs e)
        {
            // Only a user close without saliendo asks; closes for other reasons, such as Windows
            // shutting down, go straight through.
            if (!saliendo && e.CloseReason == CloseReason.UserClosing)
            {
                if (!Confirmar()) { e.Cancel = true; return; }
            }
            // The tray icon is hidden and disposed so it does not stay in the notification area
            // after exit.
            bandeja.Visible = false;
            bandeja.Dispose();
        }
    }
}

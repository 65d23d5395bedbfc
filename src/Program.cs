/*
 * Boots a single-file Windows Forms wrapper around a web checkout page. An AssemblyResolve handler
 * serves embedded assemblies, and it is registered before any code that needs them is compiled;
 * the native WebView2 loader is written to disk on demand. Main hands off to Arrancar, which reads
 * Config (file first, then --url= arguments) and installs itself when not running from the install
 * folder. Otherwise it takes a per-session named mutex: a second launch signals a named event and
 * exits, while the first either restarts for an update or runs the checkout window until it
 * closes. Every static path derives from the one folder chosen in the static constructor, and
 * Config also decides which URLs stay inside the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValtaVo
{
    /// <summary>
    /// VALTAVO — caja del punto de venta como app de Windows.
    ///
    /// Muestra la página de la caja en una ventana propia, con su icono.
    ///
    /// Un solo archivo (VALTAVO.exe):
    ///   - dll\*.dll viven dentro de él como recursos embebidos; un resolutor de ensamblados los carga.
    ///   - Si no corre desde la carpeta de instalación (%LOCALAPPDATA%\VALTAVO), se instala allí.
    ///   - Al abrir puede aplicar o buscar una actualización; si la hay, se reabre.
    /// </summary>
    internal static class Program
    {
        /// <summary>Carpeta donde queda instalada la copia de la caja.</summary>
        public static readonly string Carpeta;
        /// <summary>
        /// Full path of the installed copy; EsInstalado compares the running executable against it.
        /// </summary>
        public static readonly string ExeInstalado;
        /// <summary>Bitácora de actualización y arranque (no se manda a ningún lado).</summary>
        public static readonly string Bitacora;

        static Program()
        {
            // The environment override is taken only when it is longer than 3 characters, so an
            // empty or root-like value such as "C:\" falls back to the per-user
            // LocalApplicationData folder.
            string ov = Environment.GetEnvironmentVariable("VALTAVO_CARPETA");
            Carpeta = !string.IsNullOrEmpty(ov) && ov.Length > 3
                ? ov
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALTAVO");
            // Both paths derive from Carpeta, so an override moves the installed executable and
            // the log together.
            ExeInstalado = Path.Combine(Carpeta, "VALTAVO.exe");
            Bitacora = Path.Combine(Carpeta, "valtavo.log");
        }

        /// <summary>
        /// Cache keyed by simple assembly name, ignoring case; Resolver fills it.
        /// </summary>
        static readonly Dictionary<string, Assembly> cargadas = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        public static Version VersionActual { get { return typeof(Program).Assembly.GetName().Version; } }
        public static string VersionTexto { get { return string.Format("{0}.{1}.{2}", VersionActual.Major, VersionActual.Minor, VersionActual.Build); } }

        [STAThread]
        static int Main(string[] args)
        {
            // Registered first, before any call that could make the JIT load an embedded library.
            AppDomain.CurrentDomain.AssemblyResolve += Resolver;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // ThreadException covers exceptions on the UI message loop; UnhandledException covers
            // other threads.
            Application.ThreadException += (s, e) => Fallo(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Fallo(e.ExceptionObject as Exception);

            try
            {
                // Created up front because Config and Log read and write inside this folder.
                Directory.CreateDirectory(Carpeta);
                return Arrancar(args);
            }
            catch (Exception ex)
            {
                Fallo(ex);
                return 1;
            }
        }

        /// <summary>
        /// Lo que toca al arranque se separa en un método aparte, con NoInlining, para que su código
        /// (que referencia a la caja) se compile recién cuando ya se cargó el resolutor de
        /// ensamblados. Si quedara en Main, el JIT intentaría cargar el .dll de la caja antes de que
        /// el resolutor existiera, y fallaría al abrir.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Arrancar(string[] args)
        {
            // Read before logging so the start line records the effective origin.
            Config cfg = Config.Leer(args);
            Log("Arranca " + VersionTexto + " desde " + Application.ExecutablePath + " · origen " + cfg.Origen);

            // Si no corre desde la carpeta de instalación, hace de instalador.
            if (!EsInstalado() && !Tiene(args, "--portable"))
            {
                return Instalador.Instalar(cfg) ? 0 : 1;
            }

            bool nueva;
            // With initiallyOwned true, nueva comes back true only when this call created the
            // mutex, and then this thread owns it.
            using (var cerrojo = new Mutex(true, @"Local\VALTAVO-caja", out nueva))
            {
                if (!nueva)
                {
                    // Ya hay una caja abierta: esta segunda puerta la sube al frente y sale.
                    try
                    {
                        // OpenExisting throws when no such event exists; the empty catch swallows
                        // that and any other error, so the second launch still exits with 0.
                        using (var evento = EventWaitHandle.OpenExisting(@"Local\VALTAVO-mostrar"))
                        {
                            evento.Set();
                        }
                    }
                    catch { }
                    return 0;
                }

                // Short-circuit order matters: when AplicarPendiente returns true the window is
                // skipped and the app restarts. With --sin-actualizar, ActualizarAlAbrir is never
                // called. Only a false result from both update paths leads to running the window.
                if (!Actualizador.AplicarPendiente() && (Tiene(args, "--sin-actualizar") || !Actualizador.ActualizarAlAbrir(cfg, args)))
                {
                    if (EsInstalado()) Instalador.LimpiarAccesosViejos(false);
                    int codigo = Correr(cfg);
                    // Released on the same thread that acquired it, after the window has closed.
                    cerrojo.ReleaseMutex();
                    return codigo;
                }

                cerrojo.ReleaseMutex();
            }

            // Se liberó el cerrojo antes de reabrir: si no, la versión nueva chocaría con él.
            Actualizador.Reabrir(args);
            return 0;
        }

        /// <summary>Se separa con NoInlining para que no se cargue antes de que el resolutor exista.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Correr(Config cfg)
        {
            // Blocks until the window closes; the result is always 0.
            Application.Run(new VentanaCaja(cfg));
            return 0;
        }

        /// <summary>¿El .exe en ejecución es el instalado en la carpeta de la caja?</summary>
        public static bool EsInstalado()
        {
            // Both sides go through GetFullPath and a case-insensitive compare, so casing or
            // relative forms of the same path still match.
            return string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(ExeInstalado), StringComparison.OrdinalIgnoreCase);
        }

        public static bool Tiene(string[] args, string bandera)
        {
            // Whole-argument match ignoring case, so "--PORTABLE" counts but "--portable=1" does
            // not.
            return Array.Exists(args, a => string.Equals(a, bandera, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Las dependencias viven dentro del propio .exe, como recursos embebidos.
        /// Cuando el código pide un ensamblado que todavía no está cargado, se entrega el recurso.
        /// Así la caja sigue siendo un archivo solo.
        /// </summary>
        static Assembly Resolver(object sender, ResolveEventArgs e)
        {
            // Reduces a full display name to its simple name, e.g. "Microsoft.Web.WebView2.Core,
            // Version=…, Culture=neutral" becomes "Microsoft.Web.WebView2.Core", which is then
            // looked up as resource "dll.Microsoft.Web.WebView2.Core.dll".
            string nombre = new AssemblyName(e.Name).Name;

            // The lock keeps two threads resolving the same name from each loading a separate
            // copy.
            lock (cargadas)
            {
                Assembly ya;
                // Returning the cached assembly keeps a single loaded instance per name, because
                // each Assembly.Load of a byte array yields a new assembly.
                if (cargadas.TryGetValue(nombre, out ya)) return ya;

                using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("dll." + nombre + ".dll"))
                {
                    // Returning null lets the runtime report its normal load failure for names not
                    // embedded.
                    if (s == null) return null;
                    var buffer = new MemoryStream();
                    s.CopyTo(buffer);
                    Assembly asm = Assembly.Load(buffer.ToArray());
                    cargadas[nombre] = asm;
                    return asm;
                }
            }
        }

        /// <summary>
        /// WebView2Loader.dll es nativo y necesita estar en disco: el control lo busca por su ruta.
        /// Se extrae del propio exe a la carpeta de la caja y se devuelve esa carpeta. Se rehace solo si
        /// el archivo falta o no es del tamaño esperado (por si quedó incompleto).
        /// </summary>
        public static string CarpetaLoader()
        {
            // An ARM64 value in the environment variable selects arm64; otherwise the process
            // bitness picks x64 or x86, e.g. a 64-bit process uses
            // Carpeta\bin\x64\WebView2Loader.dll.
            string arq = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant() == "ARM64"
                ? "arm64"
                : (Environment.Is64BitProcess ? "x64" : "x86");

            string carpeta = Path.Combine(Carpeta, "bin", arq);
            string ruta = Path.Combine(carpeta, "WebView2Loader.dll");

            using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("loader." + arq + ".WebView2Loader.dll"))
            {
                // Only the byte length is compared, so a file of the right size but different
                // content is kept.
                if (!File.Exists(ruta) || new FileInfo(ruta).Length != s.Length)
                {
                    Directory.CreateDirectory(carpeta);
                    using (FileStream fs = File.Create(ruta)) s.CopyTo(fs);
                }
            }
            return carpeta;
        }

        /// <summary>El icono embebido de la app, o el genérico si falta.</summary>
        public static Icon Icono()
        {
            using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("app.ico"))
            {
                return s == null ? SystemIcons.Application : new Icon(s);
            }
        }

        public static void Log(string texto)
        {
            try
            {
                // Once the log passes 1,000,000 bytes it is deleted and starts over with this
                // entry.
                if (File.Exists(Bitacora) && new FileInfo(Bitacora).Length > 1000000L) // que no crezca sin fin
                {
                    File.Delete(Bitacora);
                }
                // Any failure is swallowed so logging can never raise an error itself.
                File.AppendAllText(Bitacora, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, texto, Environment.NewLine), Encoding.UTF8);
            }
            catch { }
        }

        static void Fallo(Exception ex)
        {
            // ExceptionObject cast with "as" yields null for non-Exception objects, which are
            // ignored here.
            if (ex == null) return;
            Log("ERROR: " + ex);
            MessageBox.Show(
                "VALTAVO tuvo un problema:\n\n" + ex.Message + "\n\nEl detalle quedó en:\n" + Bitacora,
                "VALTAVO", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>Abre una dirección en el navegador del sistema.</summary>
        public static void AbrirFuera(string url)
        {
            // UseShellExecute makes the URL open with the system's default handler; failures are
            // only logged.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log("No se pudo abrir " + url + ": " + ex.Message); }
        }
    }

    internal sealed class Config
    {
        public const string OrigenPorOmision = "https://pos.istcglobal.mx";
        /// <summary>
        /// Replaced by config.txt and then by --url= arguments, the last valid value winning.
        /// </summary>
        public string Origen = OrigenPorOmision;

        static string Archivo { get { return Path.Combine(Program.Carpeta, "config.txt"); } }

        public static Config Leer(string[] args)
        {
            var cfg = new Config();
            try
            {
                if (File.Exists(Archivo))
                {
                    foreach (string l in File.ReadAllLines(Archivo))
                    {
                        if (l.StartsWith("url=", StringComparison.OrdinalIgnoreCase))
                            cfg.Origen = Limpiar(l.Substring(4)) ?? cfg.Origen;
                    }
                }
            }
            catch { }

            foreach (string a in args)
            {
                if (!a.StartsWith("--url=", StringComparison.OrdinalIgnoreCase)) continue;
                string u = Limpiar(a.Substring(6));
                if (u != null)
                {
                    cfg.Origen = u;
                    // Each valid --url= argument is persisted at once, so the next launch without
                    // arguments keeps it.
                    cfg.Guardar();
                }
            }
            return cfg;
        }

        public void Guardar()
        {
            try
            {
                Directory.CreateDirectory(Program.Carpeta);
                // Overwrites the file with a single url= line, dropping any other content.
                File.WriteAllText(Archivo, "url=" + Origen + Environment.NewLine);
            }
            catch { }
        }

        static string Limpiar(string u)
        {
            // Surrounding spaces and trailing slashes are removed before parsing.
            u = (u ?? "").Trim().TrimEnd('/');
            Uri parsed;
            // Relative values and schemes other than http or https give null.
            if (!Uri.TryCreate(u, UriKind.Absolute, out parsed) || (parsed.Scheme != "https" && parsed.Scheme != "http")) return null;
            return parsed.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>¿Esta dirección es del punto de venta (o un origen local)? Si no, se abre fuera.</summary>
        public bool EsNuestro(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u))
            {
                // Strings that do not parse as absolute URIs stay inside only when they start with
                // about: or data:.
                return url.StartsWith("about:") || url.StartsWith("data:");
            }
            if (u.Scheme != "https" && u.Scheme != "http")
            {
                // Other schemes, such as mailto, return false and so open outside.
                return u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob";
            }

            string host = u.Host.ToLowerInvariant();
            string origen = new Uri(Origen).Host.ToLowerInvariant();
            // Hosts are compared without ports: the configured origin host, the fixed domain with
            // any of its subdomains, and local loopback names all count as inside.
            return host == origen || host == "istcglobal.mx" ||
                   host.EndsWith(".istcglobal.mx") ||
                   host == "localhost" || host.EndsWith(".localhost") || host == "127.0.0.1";
        }
    }
}

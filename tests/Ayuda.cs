/*
 * Shared helpers for the tests. Prueba points the program at a per-process temp folder through
 * VALTAVO_CARPETA and empties that folder before each test. Origen is an in-process HTTP server of
 * fixed files. Impresora turns each TCP connection into one print job. Caja opens the real
 * VentanaCaja on a single long-lived STA thread and plays the page, feeding lines into the engine
 * stub's input and reading its output. Tests share the folder, the environment variable and the
 * stub's static streams, which is why parallel runs are disabled.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValtaVo.Pruebas
{
    /// <summary>La carpeta del programa para las pruebas (VALTAVO_CARPETA), vacía al empezar cada prueba.</summary>
    public abstract class Prueba
    {
        /// <summary>
        /// The process id in the name keeps two simultaneous test runs from sharing a folder.
        /// </summary>
        public static readonly string Carpeta = Path.Combine(Path.GetTempPath(), "valtavo-pruebas-" + Process.GetCurrentProcess().Id);
        /// <summary>
        /// Climbs four directories from the test assembly's folder. The result is the working
        /// directory for helper programs and the base for paths such as stubs/bascula/lineas.c.
        /// </summary>
        public static readonly string Raiz = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Prueba).Assembly.CodeBase).LocalPath), "..", "..", "..", ".."));

        /// <summary>
        /// The static constructor runs before any derived test is constructed or any Prueba member
        /// is used, so the program reads and writes its files in Carpeta.
        /// </summary>
        static Prueba() { Environment.SetEnvironmentVariable("VALTAVO_CARPETA", Carpeta); }

        /// <summary>
        /// Recursive delete, so files left by an earlier test (license, config, pending update,
        /// log) cannot affect the next one.
        /// </summary>
        protected Prueba()
        {
            if (Directory.Exists(Carpeta)) Directory.Delete(Carpeta, true);
            Directory.CreateDirectory(Carpeta);
        }

        /// <summary>
        /// An empty string when there is no log yet, so Contains and Equal checks still work after
        /// the log file is deleted.
        /// </summary>
        public static string Bitacora => File.Exists(Program.Bitacora) ? File.ReadAllText(Program.Bitacora) : "";

        /// <summary>
        /// Polls every 100 ms and returns false once more than ms have elapsed. The condition is
        /// always evaluated at least once. With the default 15000 ms that is about 150 checks.
        /// </summary>
        public static bool Esperar(Func<bool> cumple, int ms = 15000)
        {
            var reloj = Stopwatch.StartNew();
            while (!cumple()) { if (reloj.ElapsedMilliseconds > ms) return false; Thread.Sleep(100); }
            return true;
        }

        /// <summary>
        /// Port 0 lets the system pick a free port. The listener is stopped at once, so nothing
        /// listens there until a test opens that port.
        /// </summary>
        public static int PuertoLibre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return p;
        }

        /// <summary>Arranca un programa de apoyo (un suplente, socat) y espera a que escuche en el puerto, si se da.</summary>
        public static Proceso Correr(string programa, string argumentos, int puerto = 0)
        {
            // The program is started directly, without the shell, with Raiz as its working
            // directory.
            var p = new Proceso(Process.Start(new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, WorkingDirectory = Raiz }));
            // With a port given, waits up to the default 15 s until a TCP connection succeeds;
            // otherwise the test fails, naming the program.
            if (puerto > 0) Assert.True(Esperar(() => { try { new TcpClient("127.0.0.1", puerto).Close(); return true; } catch { return false; } }), programa + " no escuchó");
            return p;
        }

        /// <summary>
        /// The title is what Caja.Titulo later sees, followed by " · VALTAVO" in the window text.
        /// </summary>
        public static string Pagina(string titulo) => "<!doctype html><html><head><title>" + titulo + "</title></head><body></body></html>";

        /// <summary>
        /// Reads a private instance field by reflection. If the name does not match a field,
        /// GetField returns null and the call throws.
        /// </summary>
        public static object Campo(object o, string nombre) =>
            o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public sealed class Proceso : IDisposable
    {
        readonly Process p;
        public Proceso(Process p) { this.p = p; }
        /// <summary>
        /// Kills the process and waits up to 5 s. Exceptions are swallowed, for example when the
        /// process has already exited.
        /// </summary>
        public void Dispose() { try { p.Kill(); p.WaitForExit(5000); } catch { } }
    }

    /// <summary>El origen del punto de venta: archivos fijos en 127.0.0.1, como el suplente de stubs/origen.</summary>
    public sealed class Origen : IDisposable
    {
        /// <summary>
        /// Maps a request path without a trailing slash to the response body. Both the test and the
        /// server thread use it, always under lock (Archivos).
        /// </summary>
        public readonly Dictionary<string, byte[]> Archivos = new Dictionary<string, byte[]>();
        public readonly string Direccion;
        readonly HttpListener escucha = new HttpListener();

        public Origen(int puerto = 0)
        {
            // With no port given, a free one is chosen. A test that needs a fixed port reuses one
            // it obtained earlier.
            Direccion = "http://127.0.0.1:" + (puerto > 0 ? puerto : Prueba.PuertoLibre());
            // Every origin serves /login as an "Entrar" page, which is what the cash window loads
            // first in these tests.
            this["/login"] = Prueba.Pagina("Entrar");
            // HttpListener needs the prefix to end in a slash.
            escucha.Prefixes.Add(Direccion + "/");
            escucha.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, and that ends the
                    // thread.
                    try { c = escucha.GetContext(); } catch { return; }
                    byte[] b;
                    // TrimEnd('/') lets "/rfcs/12/pdv/" match "/rfcs/12/pdv". An unknown path gets
                    // an empty body with status 404.
                    lock (Archivos) if (!Archivos.TryGetValue(c.Request.Url.AbsolutePath.TrimEnd('/'), out b)) { b = new byte[0]; c.Response.StatusCode = 404; }
                    // Without keep-alive, each response closes its connection.
                    c.Response.KeepAlive = false;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Setter only. It stores the text as UTF-8 and replaces any body already stored for that
        /// path.
        /// </summary>
        public string this[string ruta] { set { lock (Archivos) Archivos[ruta] = Encoding.UTF8.GetBytes(value); } }

        public void Dispose() { escucha.Close(); }
    }

    /// <summary>Una impresora de red de prueba: cada conexión a 127.0.0.1 es un trabajo, con sus bytes.</summary>
    public sealed class Impresora : IDisposable
    {
        readonly TcpListener escucha = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Each finished connection adds one entry, in the order the connections end.
        /// </summary>
        readonly BlockingCollection<byte[]> trabajos = new BlockingCollection<byte[]>();
        public readonly int Puerto;

        public Impresora()
        {
            escucha.Start();
            Puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // CopyTo reads until the client closes the connection, so one job holds
                        // every byte sent over one connection.
                        using (var c = escucha.AcceptTcpClient())
                        using (var m = new MemoryStream()) { c.GetStream().CopyTo(m); trabajos.Add(m.ToArray()); }
                    }
                    catch { return; }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Takes the oldest job, waiting up to 10 s, and fails the test if none arrives.
        /// </summary>
        public byte[] Trabajo() { Assert.True(trabajos.TryTake(out byte[] b, 10000), "no llegó nada a la impresora"); return b; }
        /// <summary>
        /// Jobs received but not yet taken, used to prove that no extra job arrived.
        /// </summary>
        public int Pendientes => trabajos.Count;
        /// <summary>
        /// Stopping the listener makes AcceptTcpClient throw, which ends the accepting thread.
        /// </summary>
        public void Dispose() { escucha.Stop(); }
    }

    /// <summary>
    /// La caja como la abre el programa (Config.Leer con --url= y VentanaCaja), en el hilo de ventanas de las pruebas.
    /// Hace de página por el suplente del motor: le dice renglones y lee lo que la caja le manda.
    /// </summary>
    internal sealed class Caja : IDisposable
    {
        public VentanaCaja Ventana;
        /// <summary>
        /// Installed as CoreWebView2Environment.Entrada. Each line added by Decir is handed to the
        /// stub's ReadLine.
        /// </summary>
        readonly Renglones pagina = new Renglones();
        /// <summary>
        /// Lines the stub writes through Salida land here, and Respuesta takes them.
        /// </summary>
        readonly BlockingCollection<string> respuestas = new BlockingCollection<string>();

        // Un solo hilo de ventanas para todas las pruebas: Mono manda las continuaciones de async
        // al primer hilo de Windows Forms que hubo, así que ese hilo no debe terminar.
        static readonly Control hilo = Hilo();

        /// <summary>
        /// Creates a control on a new STA thread, forces its handle and then runs a message loop
        /// that never ends. Waiting on listo guarantees the handle exists before Invoke is called
        /// on it.
        /// </summary>
        static Control Hilo()
        {
            Control c = null;
            var listo = new ManualResetEventSlim();
            var t = new Thread(() => { c = new Control(); c.CreateControl(); listo.Set(); Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            listo.Wait();
            return c;
        }

        public Caja(string origen)
        {
            // Entrada and Salida are static, so only one Caja may be open at a time. They are set
            // before the window is created.
            CoreWebView2Environment.Entrada = pagina;
            CoreWebView2Environment.Salida = new Salida(respuestas);
            // The origin goes through Config.Leer as a --url= argument, the same way the program's
            // command line does.
            Config cfg = Config.Leer(new[] { "--url=" + origen });
            // The window is created and shown on the shared thread, so later En calls are
            // marshalled to that thread.
            hilo.Invoke(new Action(() => { Ventana = new VentanaCaja(cfg); Ventana.Show(); }));
            // Hasta que se carga la primera página, la caja aún no escucha a la página.
            Assert.True(Prueba.Esperar(() => En(() => Ventana.Text) != "VALTAVO"), "la caja no cargó nada\n" + Prueba.Bitacora);
        }

        /// <summary>
        /// Invoke runs the delegate on the window's thread, waits for it, and returns its result
        /// cast back to T.
        /// </summary>
        public T En<T>(Func<T> f) => (T)Ventana.Invoke(f);
        public void En(Action a) => Ventana.Invoke(a);
        public void Decir(string renglon) => pagina.Lineas.Add(renglon);
        /// <summary>
        /// Waits up to 15 s for the window text to equal the given title.
        /// </summary>
        public bool Titulo(string titulo) => Prueba.Esperar(() => En(() => Ventana.Text) == titulo);
        public object Campo(string nombre) => Prueba.Campo(Ventana, nombre);
        /// <summary>El documento cargado en la vista de la caja.</summary>
        public string Documento() => En(() => (string)Prueba.Campo(((Microsoft.Web.WebView2.WinForms.WebView2)Campo("web")).CoreWebView2, "documento"));

        /// <summary>
        /// Polls Application.OpenForms on the window thread until a form of type T appears. It
        /// fails after 15 s.
        /// </summary>
        public T Abierta<T>() where T : Form
        {
            T f = null;
            Assert.True(Prueba.Esperar(() => (f = En(() => { foreach (Form x in Application.OpenForms) if (x is T t) return t; return null; })) != null), typeof(T).Name + " no se abrió");
            return f;
        }

        /// <summary>
        /// A single 20 s budget covers all the lines read. If 5 s go by skipping other messages,
        /// the next TryTake waits at most 15 s. Skipped messages are discarded, so a later call
        /// cannot find them.
        /// </summary>
        public Dictionary<string, object> Respuesta(string tipo)
        {
            var reloj = Stopwatch.StartNew();
            while (respuestas.TryTake(out string r, Math.Max(0, 20000 - (int)reloj.ElapsedMilliseconds)))
            {
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r);
                // Convert.ToString also accepts a tipo that is not a string. A message with no
                // "tipo" key throws KeyNotFoundException.
                if (Convert.ToString(d["tipo"]) == tipo) return d;
            }
            throw new TimeoutException("sin respuesta «" + tipo + "»");
        }

        public void Dispose()
        {
            // Completing the collection makes the stub's pending ReadLine return null, which ends
            // its reading.
            pagina.Lineas.CompleteAdding();
            hilo.Invoke(new Action(() =>
            {
                // The private saliendo flag is set before any form is closed, so the window's
                // closing code sees it.
                typeof(VentanaCaja).GetField("saliendo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Ventana, true);
                // ToList takes a copy, because closing forms changes OpenForms while the loop
                // runs.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            }));
        }

        sealed class Renglones : TextReader
        {
            public readonly BlockingCollection<string> Lineas = new BlockingCollection<string>();
            /// <summary>
            /// Take blocks until Decir adds a line. Once the collection is completed and empty,
            /// Take throws InvalidOperationException, which becomes null, the usual TextReader
            /// signal for the end of input.
            /// </summary>
            public override string ReadLine() { try { return Lineas.Take(); } catch (InvalidOperationException) { return null; } }
        }

        sealed class Salida : TextWriter
        {
            readonly BlockingCollection<string> lineas;
            public Salida(BlockingCollection<string> lineas) { this.lineas = lineas; }
            public override Encoding Encoding => Encoding.UTF8;
            /// <summary>
            /// Only WriteLine(string) is overridden, so each call the stub makes this way becomes
            /// one message for Respuesta.
            /// </summary>
            public override void WriteLine(string s) => lineas.Add(s);
        }
    }
}

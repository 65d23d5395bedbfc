/*
 * Tests the cash window through Caja: startup with the welcome form and full screen, license data
 * shown and saved, how the origin is read, saved and matched against addresses, the offline page
 * and its retry, the tray's autostart item, zoom as a function of client size, minimizing, and the
 * one-time cleanup of old shortcuts. Each test runs against a local Origen or a free port where
 * nothing listens.
 */
using Microsoft.Win32;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ValtaVo.Pruebas
{
    /// <summary>Arranque, licencia, navegación, sin conexión, bandeja y ventana.</summary>
    public class CajaPruebas : Prueba
    {
        [Fact]
        public void ArrancaConLaBienvenidaYDespuesLaCajaEnPantalla()
        {
            using (var origen = new Origen())
            using (var caja = new Caja(origen.Direccion))
            {
                // The window text is the page title followed by " · VALTAVO".
                Assert.True(caja.Titulo("Entrar · VALTAVO"));
                caja.Abierta<Bienvenida>();
                // With no printer or scale saved in the empty folder, the replies carry null for
                // both, and the test expects a "bascula" reply as well as the "impresora" one.
                caja.Decir("{\"tipo\":\"impresora?\",\"id\":1}");
                Assert.Null(caja.Respuesta("impresora")["impresora"]);
                Assert.Null(caja.Respuesta("bascula")["bascula"]);
                // La bienvenida se cierra sola y la caja sale a pantalla completa.
                Assert.True(Esperar(() => caja.En(() => Application.OpenForms.OfType<Bienvenida>().Count() == 0
                    && caja.Ventana.Bounds == Screen.PrimaryScreen.Bounds), 12000), caja.En(() => caja.Ventana.WindowState + " " + caja.Ventana.Bounds));
                // The whole startup, including the welcome closing, must log nothing containing
                // "ERROR".
                Assert.DoesNotContain("ERROR", Bitacora);
            }
        }

        [Fact]
        public void LaLicenciaSeGuardaYLaBienvenidaAbiertaLaMuestra()
        {
            // Written before the window opens, so the welcome form shows this license from the
            // start.
            File.WriteAllText(Path.Combine(Carpeta, "licencia.json"), "{\"titular\":\"Ana Ruiz\",\"negocio\":\"Abarrotes Ana\"}");
            using (var origen = new Origen())
            using (var caja = new Caja(origen.Direccion))
            {
                var bienvenida = caja.Abierta<Bienvenida>();
                // Labels are read on the window thread and joined with "|", so one Contains check
                // covers all of them.
                string Textos() => caja.En(() => string.Join("|", bienvenida.Controls.OfType<Label>().Select(l => l.Text)));
                Assert.Contains("Licencia de Ana Ruiz", Textos());
                // A licencia message from the page updates the welcome form that is already open
                // and is also saved, as DatosLicencia.Leer shows below.
                caja.Decir("{\"tipo\":\"licencia\",\"titular\":\"Beto Paz\",\"negocio\":\"Tienda Paz\",\"estado\":\"Vigente\"}");
                Assert.True(Esperar(() => Textos().Contains("Licencia de Beto Paz"), 5000), Textos());
                Assert.Contains("Tienda Paz", Textos());
                Assert.Equal("Vigente", DatosLicencia.Leer().Estado);
            }
        }

        [Fact]
        public void ElOrigenSeLeeSeGuardaYLoAjenoSeAbreFuera()
        {
            // The saved url keeps only scheme and host: the path and trailing slash are dropped.
            File.WriteAllText(Path.Combine(Carpeta, "config.txt"), "url=https://caja.example.mx/login/\n");
            Assert.Equal("https://caja.example.mx", Config.Leer(new string[0]).Origen);
            // The ftp value is not taken. The later value loses its surrounding spaces and
            // trailing slash.
            Assert.Equal("http://localhost:8000", Config.Leer(new[] { "--url=ftp://x", "--url= http://localhost:8000/ " }).Origen);
            // Reading again with no arguments gives the same origin, so the --url= value was
            // stored.
            Assert.Equal("http://localhost:8000", Config.Leer(new string[0]).Origen);   // el --url= quedó guardado

            var cfg = new Config { Origen = "https://caja.example.mx" };
            foreach (string nuestra in new[] { "https://caja.example.mx/ventas", "https://istcglobal.mx/", "https://a.istcglobal.mx/x",
                         "http://localhost:5000/", "http://caja.localhost/", "http://127.0.0.1:9/", "about:blank", "data:text/html,x" })
                Assert.True(cfg.EsNuestro(nuestra), nuestra);
            foreach (string ajena in new[] { "https://otra.example.mx/", "https://istcglobal.mx.example.com/", "mailto:a@b.mx", "http://127.0.0.2/", "javascript:alert(1)" })
                Assert.False(cfg.EsNuestro(ajena), ajena);

            using (var origen = new Origen())
            using (var caja = new Caja(origen.Direccion))
            {
                Assert.True(caja.Titulo("Entrar · VALTAVO"));
                // Una dirección ajena que se abre en la página no se carga en la caja: va al navegador del sistema.
                origen["/otra"] = Pagina("Otra");
                // The foreign address goes first. If it were loaded in the view, the title would
                // not settle on "Otra".
                caja.Decir("http://127.0.0.2:9/fuera");
                caja.Decir(origen.Direccion + "/otra");
                Assert.True(caja.Titulo("Otra · VALTAVO"));
                // After 1.5 s the title is still "Otra", which shows the foreign address did not
                // load later.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal("Otra · VALTAVO", caja.En(() => caja.Ventana.Text));
            }
        }

        [Fact]
        public void SinServidorSaleElAvisoYReintentarVuelveAlLogin()
        {
            // A free port where nothing listens, so the first load fails.
            int puerto = PuertoLibre();
            string caja12 = "http://127.0.0.1:" + puerto + "/rfcs/12/pdv";
            using (var caja = new Caja("http://127.0.0.1:" + puerto))
            {
                Assert.True(caja.Titulo("Sin conexión · VALTAVO"));
                // No cash register has been visited yet, so the offline page has no button to open
                // one.
                Assert.DoesNotContain("Abrir la caja sin conexión", caja.Documento());
                // The origin starts on the same port the window is already using.
                using (var origen = new Origen(puerto))
                {
                    origen["/rfcs/12/pdv"] = Pagina("Caja 12");
                    // reintentar reloads the login page once the server answers.
                    caja.Decir("{\"tipo\":\"reintentar\"}");
                    Assert.True(caja.Titulo("Entrar · VALTAVO"));
                    caja.Decir(caja12 + "/");
                    Assert.True(caja.Titulo("Caja 12 · VALTAVO"));
                }
                // The last register is saved without the trailing slash it was opened with.
                Assert.Equal(caja12, File.ReadAllText(Path.Combine(Carpeta, "ultima-caja.txt")));
                // With the server gone again, retrying shows the offline page, which now links to
                // the saved register.
                caja.Decir("{\"tipo\":\"reintentar\"}");
                Assert.True(caja.Titulo("Sin conexión · VALTAVO"));
                Assert.Contains("location.href='" + caja12 + "'", caja.Documento());
            }
        }

        [Fact]
        public void LaBandejaYLaVentana()
        {
            using (var origen = new Origen())
            using (var caja = new Caja(origen.Direccion))
            {
                Assert.True(caja.Titulo("Entrar · VALTAVO"));
                // «Abrir al encender Windows» escribe y quita el valor Run.
                var menu = ((NotifyIcon)caja.Campo("bandeja")).ContextMenuStrip;
                // Menu items are read on the window thread, which owns them. Single fails if the
                // item is missing or repeated.
                var alEncender = caja.En(() => menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Abrir al encender Windows"));
                string Run() { using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return k?.GetValue("VALTAVO") as string; }
                caja.En(() => alEncender.PerformClick());
                // The Run value is the quoted installed executable followed by --inicio. The next
                // click removes it again.
                Assert.Equal("\"" + Program.ExeInstalado + "\" --inicio", Run());
                caja.En(() => alEncender.PerformClick());
                Assert.Null(Run());

                // El zoom ajusta 1600×900 lógicos, entre 80 % y 160 %, en pasos de 5 %.
                var web = (Microsoft.Web.WebView2.WinForms.WebView2)caja.Campo("web");
                // Sets a normal window with the given client size and returns the resulting zoom.
                // The ratios to 1600×900 are: 2000×1125 gives 1.25 and 1.25, so 1.25; 1366×768
                // gives about 0.854 and 0.853, so 0.85 in 5 % steps; 800×600 falls below the
                // range, so 0.8; 2600×1500 gives 1.625 and 1.667, so it is capped at 1.6.
                double Zoom(int ancho, int alto) => caja.En(() =>
                {
                    caja.Ventana.WindowState = FormWindowState.Normal;
                    caja.Ventana.ClientSize = new Size(ancho, alto);
                    return web.ZoomFactor;
                });
                Assert.Equal(1.25, Zoom(2000, 1125), 3);
                Assert.Equal(0.85, Zoom(1366, 768), 3);
                Assert.Equal(0.8, Zoom(800, 600), 3);
                Assert.Equal(1.6, Zoom(2600, 1500), 3);

                // The page can minimize the window with a minimizar message.
                caja.Decir("{\"tipo\":\"minimizar\"}");
                Assert.True(Esperar(() => caja.En(() => caja.Ventana.WindowState) == FormWindowState.Minimized), caja.En(() => caja.Ventana.WindowState + " " + caja.Ventana.Bounds));
            }
        }

        [Fact]
        public void LosAccesosViejosSeRevisanUnaVez()
        {
            string bandera = Path.Combine(Carpeta, "accesos-revisados.txt");
            // Aquí no hay WScript.Shell: el error queda en la bitácora y se reintenta la próxima vez.
            Instalador.LimpiarAccesosViejos();
            Assert.Contains("Accesos viejos:", Bitacora);
            Assert.False(File.Exists(bandera));
            // With the flag file present, the next call does nothing and logs nothing. forzar
            // ignores the flag.
            File.WriteAllText(bandera, "2026-01-01T00:00:00");
            // Deleting the log makes the empty check below apply to that second call alone.
            File.Delete(Program.Bitacora);
            Instalador.LimpiarAccesosViejos();
            Assert.Equal("", Bitacora);
            Instalador.LimpiarAccesosViejos(forzar: true);
            Assert.Contains("Accesos viejos:", Bitacora);
        }
    }
}

/*
 * Tests the updater against a local Origen that serves version.txt and the executable. A newer
 * version is downloaded into a pending file beside the program and applied by AplicarPendiente,
 * which moves the replaced executable to VALTAVO.viejo.exe. A pending file whose version is not
 * newer is deleted and nothing is installed. An origin where nothing listens yields no update and
 * a log entry.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ValtaVo.Pruebas
{
    /// <summary>Las actualizaciones desde el origen: /valtavo/version.txt y /valtavo/VALTAVO.exe.</summary>
    public class ActualizadorPruebas : Prueba
    {
        /// <summary>
        /// The downloaded update waits here until AplicarPendiente installs it.
        /// </summary>
        static string Pendiente => Path.Combine(Carpeta, "VALTAVO.nuevo.exe");

        [Fact]
        public void LaNuevaSeBajaYSeAplicaAlAbrir()
        {
            using (var origen = new Origen())
            {
                var cfg = new Config { Origen = origen.Direccion };
                // Este ensamblado de pruebas es 1.1.0: hace de VALTAVO.exe nuevo.
                origen["/valtavo/version.txt"] = "1.1.0\n";
                // The lock is the one the Origen server thread takes when it reads Archivos. The
                // bytes served are the test assembly itself, so after applying, the installed file
                // reports the test assembly's version.
                lock (origen.Archivos) origen.Archivos["/valtavo/VALTAVO.exe"] = File.ReadAllBytes(new Uri(typeof(Prueba).Assembly.CodeBase).LocalPath);
                // .Result blocks until the background check and download finish, and it yields the
                // version that was prepared.
                Assert.Equal(new Version(1, 1, 0), Actualizador.PrepararEnSegundoPlano(cfg).Result);
                Assert.True(File.Exists(Pendiente));

                // A placeholder installed file, so the test can check that applying moves it aside
                // rather than losing it.
                File.WriteAllText(Program.ExeInstalado, "vieja");
                Assert.True(Actualizador.AplicarPendiente());
                // AssemblyName gives four parts, so the advertised 1.1.0 reads back as 1.1.0.0.
                Assert.Equal(new Version(1, 1, 0, 0), AssemblyName.GetAssemblyName(Program.ExeInstalado).Version);
                Assert.Equal("vieja", File.ReadAllText(Path.Combine(Carpeta, "VALTAVO.viejo.exe")));
                Assert.False(File.Exists(Pendiente));

                // La misma versión que esta no se baja.
                origen["/valtavo/version.txt"] = "1.0.0";
                // Equal to the running program's version, so null is returned and no pending file
                // is written.
                Assert.Null(Actualizador.PrepararEnSegundoPlano(cfg).Result);
                Assert.False(File.Exists(Pendiente));
            }
        }

        [Fact]
        public void UnaPendienteViejaSeTiraYSinOrigenNoPasaNada()
        {
            // A pending file copied from the program's own assembly: with the same version, it
            // must be discarded and not installed.
            File.Copy(typeof(Program).Assembly.Location, Pendiente);   // 1.0.0, igual que esta
            File.WriteAllText(Program.ExeInstalado, "instalada");
            Assert.False(Actualizador.AplicarPendiente());
            Assert.False(File.Exists(Pendiente));
            Assert.Equal("instalada", File.ReadAllText(Program.ExeInstalado));

            // PuertoLibre releases its port, so the connection fails. The failure is logged under
            // the "Buscar actualización:" prefix instead of being thrown.
            Assert.Null(Actualizador.PrepararEnSegundoPlano(new Config { Origen = "http://127.0.0.1:" + PuertoLibre() }).Result);
            Assert.False(File.Exists(Pendiente));
            Assert.Contains("Buscar actualización:", Bitacora);
        }
    }
}

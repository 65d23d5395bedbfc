using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace ValtaVo
{
    /// <summary>
    /// Actualizaciones: el origen sirve dos archivos, /valtavo/version.txt (p. ej. «1.2.0») y /valtavo/VALTAVO.exe.
    /// La nueva se baja a la carpeta de la caja como pendiente y se pone en lugar de la instalada al abrir.
    /// </summary>
    internal static class Actualizador
    {
        static string Pendiente => Path.Combine(Program.Carpeta, "VALTAVO.nuevo.exe");
        static string Vieja => Path.Combine(Program.Carpeta, "VALTAVO.viejo.exe");

        /// <summary>Si hay una versión nueva ya bajada, la pone en lugar de la instalada y devuelve true (hay que reabrir).</summary>
        public static bool AplicarPendiente()
        {
            try
            {
                if (File.Exists(Vieja)) File.Delete(Vieja);
                if (!File.Exists(Pendiente)) return false;
                Version v = Corta(AssemblyName.GetAssemblyName(Pendiente).Version);
                if (v <= Corta(Program.VersionActual))
                {
                    File.Delete(Pendiente);   // ya no es más nueva que esta
                    return false;
                }
                // El .exe en uso no se puede borrar, pero sí moverlo a un lado.
                if (File.Exists(Program.ExeInstalado)) File.Move(Program.ExeInstalado, Vieja);
                File.Move(Pendiente, Program.ExeInstalado);
                Program.Log("Actualización aplicada: " + v);
                return true;
            }
            catch (Exception ex) { Program.Log("Aplicar actualización: " + ex.Message); return false; }
        }

        /// <summary>Revisión corta al abrir la copia instalada; true si se bajó y aplicó una nueva.</summary>
        public static bool ActualizarAlAbrir(Config cfg, string[] args)
        {
            if (!Program.EsInstalado() || Program.Tiene(args, "--actualizado")) return false;
            return Preparar(cfg, 4000) != null && AplicarPendiente();
        }

        /// <summary>Abre la copia instalada con los mismos argumentos y «--actualizado».</summary>
        public static void Reabrir(string[] args)
        {
            string argumentos = string.Join(" ", args.Where(a => a != "--actualizado").Concat(new[] { "--actualizado" })
                .Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            Program.Log("Se reabre: " + argumentos);
            Process.Start(new ProcessStartInfo(Program.ExeInstalado, argumentos) { UseShellExecute = false, WorkingDirectory = Program.Carpeta });
        }

        /// <summary>Busca y baja la versión nueva sin estorbar; devuelve su versión o null si no hay nada nuevo.</summary>
        public static Task<Version> PrepararEnSegundoPlano(Config cfg) => Task.Run(() => Preparar(cfg, 15000));

        static Version Preparar(Config cfg, int espera)
        {
            try
            {
                Version nueva = Corta(new Version(Bajar(cfg.Origen + "/valtavo/version.txt", espera, null).Trim()));
                if (nueva <= Corta(Program.VersionActual)) return null;
                if (File.Exists(Pendiente) && Corta(AssemblyName.GetAssemblyName(Pendiente).Version) >= nueva) return nueva;
                string parte = Pendiente + ".parte";
                Bajar(cfg.Origen + "/valtavo/VALTAVO.exe", espera * 8, parte);
                if (File.Exists(Pendiente)) File.Delete(Pendiente);
                File.Move(parte, Pendiente);
                Program.Log("Actualización " + nueva + " lista para la próxima vez");
                return nueva;
            }
            catch (Exception ex) { Program.Log("Buscar actualización: " + ex.Message); return null; }
        }

        static string Bajar(string url, int espera, string archivo)
        {
            var pedido = (HttpWebRequest)WebRequest.Create(url);
            pedido.Timeout = pedido.ReadWriteTimeout = espera;
            pedido.UserAgent = "VALTAVO/" + Program.VersionTexto;
            using (var r = pedido.GetResponse())
            using (var s = r.GetResponseStream())
            {
                if (archivo == null) return new StreamReader(s).ReadToEnd();
                using (var f = File.Create(archivo)) s.CopyTo(f);
                return archivo;
            }
        }

        /// <summary>Mayor.menor.compilación, como VersionTexto: la revisión no cuenta.</summary>
        static Version Corta(Version v) => new Version(v.Major, v.Minor, Math.Max(0, v.Build));
    }
}

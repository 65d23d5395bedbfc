/*
 * Keeps the camera settings from video.json and runs a background loop that asks the video server
 * for clips and delivers them. ConfigVideo loads and saves the settings. AgenteVideo starts one
 * thread that wakes every 10 s, or sooner when signalled, and fetches pending requests. For each
 * request it builds the RTSP address from the template, has Ffmpeg copy the time range into a
 * temporary mp4, posts the file back and deletes it. Estado and UltimoContacto hold the latest
 * outcome for display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ValtaVo
{
    /// <summary>El video de la caja: a qué servidor responde este agente y de qué NVR baja los videos (video.json).</summary>
    internal sealed class ConfigVideo
    {
        /// <summary>
        /// Direccion replaces {canal}, {desde} and {hasta}. With channel 3 the track becomes 301,
        /// because the literal 01 follows the channel.
        /// </summary>
        public const string PlantillaHikvision = "/Streaming/tracks/{canal}01?starttime={desde}&endtime={hasta}";

        public string Servidor = "", Nombre = "", Llave = "";
        public string Nvr = "", Usuario = "", Clave = "";
        public int Puerto = 554;
        public string Plantilla = PlantillaHikvision;

        static string Archivo => Path.Combine(Program.Carpeta, "video.json");
        /// <summary>
        /// Both server and key must be non-empty. Without them Arrancar starts no thread and Ciclo
        /// skips the round.
        /// </summary>
        public bool Ligado => Servidor.Length > 0 && Llave.Length > 0;

        /// <summary>
        /// A missing file, or one that fails to parse, gives the defaults; the error is logged
        /// rather than thrown. Absent or null keys read as empty strings.
        /// </summary>
        public static ConfigVideo Leer()
        {
            var c = new ConfigVideo();
            try
            {
                if (!File.Exists(Archivo)) return c;
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Archivo));
                string S(string k) => d.TryGetValue(k, out var v) && v != null ? Convert.ToString(v) : "";
                c.Servidor = S("servidor"); c.Nombre = S("nombre"); c.Llave = S("llave");
                c.Nvr = S("nvr"); c.Usuario = S("usuario"); c.Clave = S("clave");
                // Only a positive integer replaces the port, so a missing or bad value keeps 554.
                // An empty template keeps the Hikvision one.
                if (int.TryParse(S("puerto"), out var p) && p > 0) c.Puerto = p;
                if (S("plantilla").Length > 0) c.Plantilla = S("plantilla");
            }
            catch (Exception ex) { Program.Log("video.json: " + ex.Message); }
            return c;
        }

        public void Guardar()
        {
            File.WriteAllText(Archivo, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                ["servidor"] = Servidor, ["nombre"] = Nombre, ["llave"] = Llave, ["nvr"] = Nvr,
                ["puerto"] = Puerto, ["usuario"] = Usuario, ["clave"] = Clave, ["plantilla"] = Plantilla
            }), Encoding.UTF8);
        }
    }

    /// <summary>
    /// El agente de las cámaras: ya ligado, le pregunta al servidor qué videos quiere (canal, desde, hasta),
    /// los baja del NVR con ffmpeg y se los entrega. Servidor: GET /video/pedidos y POST /video/subir?id=…, con la llave en X-Llave.
    /// </summary>
    internal sealed class AgenteVideo
    {
        /// <summary>
        /// Recargar replaces this whole. Ciclo reads it once per round, so a round never mixes two
        /// configurations.
        /// </summary>
        public ConfigVideo Config { get; private set; } = ConfigVideo.Leer();
        public string Estado { get; private set; } = "sin ligar";
        public DateTime? UltimoContacto { get; private set; }
        /// <summary>
        /// Recargar sets this to cut the 10 s wait short. Because it resets automatically, one Set
        /// wakes one wait.
        /// </summary>
        readonly AutoResetEvent despertar = new AutoResetEvent(false);
        Thread hilo;

        public void Arrancar()
        {
            // There is at most one thread, and once started it loops forever, so later Recargar
            // calls only wake it. No thread exists until a linked configuration arrives; Recargar
            // with one starts it.
            if (!Config.Ligado || hilo != null) return;
            Estado = "arrancando";
            hilo = new Thread(Ciclo) { IsBackground = true, Name = "Agente de video" };
            hilo.Start();
        }

        /// <summary>Toma la configuración nueva y pregunta de inmediato.</summary>
        public void Recargar(ConfigVideo c)
        {
            Config = c;
            Arrancar();
            despertar.Set();
        }

        void Ciclo()
        {
            while (true)
            {
                var c = Config;
                if (c.Ligado) Vuelta(c);
                despertar.WaitOne(10000);
            }
        }

        void Vuelta(ConfigVideo c)
        {
            List<Dictionary<string, object>> pedidos;
            try
            {
                string json = Pedir(c, "/video/pedidos?agente=" + Uri.EscapeDataString(c.Nombre), null);
                pedidos = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(json) ?? new List<Dictionary<string, object>>();
                UltimoContacto = DateTime.Now;
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized
                                         || (ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Forbidden)
            {
                Estado = "el servidor no aceptó la llave: vuelve a ligar el agente desde la caja"; return;
            }
            catch (Exception ex) { Estado = "sin conexión con el servidor de video: " + ex.Message; return; }

            Estado = pedidos.Count == 0 ? "esperando pedidos de video" : Estado;
            foreach (var p in pedidos)
            {
                string id = Convert.ToString(p["id"]);
                int canal = Convert.ToInt32(p["canal"]);
                // Each request id gets its own temporary file. The finally deletes it whether or
                // not the download and upload worked.
                string archivo = Path.Combine(Path.GetTempPath(), "valtavo-video-" + id + ".mp4");
                try
                {
                    Estado = $"bajando el video {id} del canal {canal}";
                    DateTime desde = DateTime.Parse(Convert.ToString(p["desde"]), CultureInfo.InvariantCulture);
                    DateTime hasta = DateTime.Parse(Convert.ToString(p["hasta"]), CultureInfo.InvariantCulture);
                    // The length is at least 1 s. For a 5 min 30 s range this gives 330: ffmpeg
                    // stops after 330 s of video, and the run is allowed (330 + 60) * 1000 =
                    // 390000 ms.
                    int segundos = Math.Max(1, (int)(hasta - desde).TotalSeconds);
                    var r = Ffmpeg.Correr($"-y -rtsp_transport tcp -timeout 10000000 -i \"{Direccion(c, canal, desde, hasta)}\" -t {segundos} -c copy \"{archivo}\"",
                        (segundos + 60) * 1000);
                    // A non-zero exit or a missing file becomes an IOException carrying ffmpeg's
                    // last error line. It is caught below, so the remaining clips still run.
                    if (r.Codigo != 0 || !File.Exists(archivo)) throw new IOException("el NVR no dio el video: " + r.Error);
                    Pedir(c, "/video/subir?id=" + Uri.EscapeDataString(id), archivo);
                    Estado = $"video {id} del canal {canal} entregado";
                    Program.Log("Video: " + Estado);
                }
                catch (Exception ex) { Estado = $"no se pudo entregar el video {id}: {ex.Message}"; Program.Log("Video: " + Estado); }
                finally { try { File.Delete(archivo); } catch { } }
            }
        }

        /// <summary>GET al servidor, o POST del archivo si se da uno.</summary>
        static string Pedir(ConfigVideo c, string ruta, string archivo)
        {
            // A GET waits 15 s and an upload 120 s. The reply body comes back as text, and a
            // non-success status surfaces as the WebException that Vuelta sorts by code.
            var pedido = (HttpWebRequest)WebRequest.Create(c.Servidor + ruta);
            pedido.Headers["X-Llave"] = c.Llave;
            pedido.Timeout = archivo == null ? 15000 : 120000;
            if (archivo != null)
            {
                pedido.Method = "POST";
                pedido.ContentType = "video/mp4";
                using (var f = File.OpenRead(archivo))
                using (var s = pedido.GetRequestStream()) f.CopyTo(s);
            }
            using (var r = pedido.GetResponse())
                return new StreamReader(r.GetResponseStream()).ReadToEnd();
        }

        /// <summary>La dirección RTSP del NVR con la plantilla llena: {canal}, y {desde} y {hasta} como 20250101T120000Z.</summary>
        public static string Direccion(ConfigVideo c, int canal, DateTime desde, DateTime hasta)
        {
            // The times are formatted as given, with a literal Z and no conversion to UTC.
            string ruta = c.Plantilla.Replace("{canal}", canal.ToString(CultureInfo.InvariantCulture))
                .Replace("{desde}", desde.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture))
                .Replace("{hasta}", hasta.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
            // User and password are percent-escaped, so characters such as @ or : cannot break the
            // address. A slash is added when the route lacks one.
            return $"rtsp://{Uri.EscapeDataString(c.Usuario)}:{Uri.EscapeDataString(c.Clave)}@{c.Nvr}:{c.Puerto}{(ruta.StartsWith("/") ? "" : "/")}{ruta}";
        }

        /// <summary>Lee un segundo de video del canal 1 en unos 10 s; «✔…» si el NVR contestó.</summary>
        public static string Probar(ConfigVideo c)
        {
            if (Ffmpeg.Buscar() == null) return "✖ Falta ffmpeg: instálalo con «Instalar ffmpeg».";
            // Asks for a 10 s window ending a minute ago, reads 1 s of it and discards the frames
            // with -f null, all within 10 s.
            DateTime hasta = DateTime.Now.AddMinutes(-1);
            var r = Ffmpeg.Correr($"-rtsp_transport tcp -timeout 5000000 -i \"{Direccion(c, 1, hasta.AddSeconds(-10), hasta)}\" -t 1 -f null -", 10000);
            return r.Codigo == 0 ? $"✔ El NVR {c.Nvr}:{c.Puerto} contestó y mandó video del canal 1."
                : $"✖ El NVR {c.Nvr}:{c.Puerto} no dio video: {r.Error}";
        }
    }

    /// <summary>ffmpeg: lo que baja el video del NVR.</summary>
    internal static class Ffmpeg
    {
        /// <summary>La ruta de ffmpeg en el PATH o donde lo deja su instalador; null si no está.</summary>
        public static string Buscar()
        {
            // The search order is each PATH entry, then the WinGet Links folder, then ffmpeg\bin
            // under the program folder. The first existing ffmpeg.exe or ffmpeg wins.
            var lugares = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Concat(new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links"),
                                Path.Combine(Program.Carpeta, "ffmpeg", "bin") });
            foreach (string l in lugares.Where(l => l.Length > 0))
                foreach (string n in new[] { "ffmpeg.exe", "ffmpeg" })
                    if (File.Exists(Path.Combine(l, n))) return Path.Combine(l, n);
            return null;
        }

        /// <summary>Abre la instalación de ffmpeg (winget) sin esperarla.</summary>
        public static void Instalar()
        {
            // Returns at once, and a failure to start winget is only logged. Callers learn of
            // success only when Buscar finds the file.
            try { Process.Start(new ProcessStartInfo("winget", "install -e --id Gyan.FFmpeg --accept-package-agreements --accept-source-agreements") { UseShellExecute = true }); }
            catch (Exception ex) { Program.Log("Instalar ffmpeg: " + ex.Message); }
        }

        /// <summary>Corre ffmpeg hasta msMax; da su código de salida y su último renglón de error.</summary>
        public static (int Codigo, string Error) Correr(string argumentos, int msMax)
        {
            string f = Buscar() ?? throw new FileNotFoundException("falta ffmpeg");
            var error = new StringBuilder();
            using (var p = new Process { StartInfo = new ProcessStartInfo(f, "-hide_banner -loglevel error " + argumentos)
                { UseShellExecute = false, RedirectStandardError = true, RedirectStandardInput = true, CreateNoWindow = true } })
            {
                p.ErrorDataReceived += (s, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (error) error.AppendLine(e.Data.Trim()); };
                p.Start();
                p.BeginErrorReadLine();
                // On time-out the process is killed and -1 is returned. For example, 390000 ms
                // gives «no contestó en 390 s».
                if (!p.WaitForExit(msMax)) { try { p.Kill(); } catch { } return (-1, "no contestó en " + msMax / 1000 + " s"); }
                // Waiting again without a limit lets the asynchronous stderr reading finish, so
                // the last line is not lost.
                p.WaitForExit();
                lock (error)
                {
                    // Only the last non-empty line is kept. With none, the message is «código»
                    // followed by the exit code.
                    string ultimo = error.ToString().Trim().Split('\n').Last().Trim();
                    return (p.ExitCode, ultimo.Length > 0 ? ultimo : "código " + p.ExitCode);
                }
            }
        }
    }
}

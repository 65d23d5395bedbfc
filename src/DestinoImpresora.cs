/*
 * Describes where tickets and the cash-drawer pulse go, and sends raw bytes there. The destination
 * is read from impresora.json, or built by Otra from a per-job dictionary with the same keys.
 * Mandar writes the bytes over TCP for a network printer, or through the Windows spooler with
 * winspool calls for a local one. Prueba builds a short ESC/POS test ticket at the chosen width.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace ValtaVo
{
    /// <summary>A dónde salen los tickets y el cajón: una impresora de Windows (en crudo) o una de red (IP:puerto).</summary>
    internal sealed class DestinoImpresora
    {
        /// <summary>
        /// Otra lowercases this value. Any other value leaves the destination unconfigured, and
        /// Mandar then throws.
        /// </summary>
        public string Tipo = "";      // "windows", "red" o vacío (sin impresora)
        public string Nombre = "";
        public string Ip = "";
        public int Puerto = 9100;
        public int Columnas = 48;     // 48 o 42 en 80 mm, 32 en 58 mm
        public bool Cajon;

        static string Archivo => Path.Combine(Program.Carpeta, "impresora.json");
        public bool Configurada => Tipo == "windows" || Tipo == "red";

        /// <summary>
        /// A missing or unreadable file gives an unconfigured destination, with the error logged.
        /// </summary>
        public static DestinoImpresora Leer()
        {
            try
            {
                if (File.Exists(Archivo))
                    return Otra(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Archivo)));
            }
            catch (Exception ex) { Program.Log("impresora.json: " + ex.Message); }
            return new DestinoImpresora();
        }

        /// <summary>El destino de un solo trabajo, con las mismas llaves que impresora.json.</summary>
        public static DestinoImpresora Otra(Dictionary<string, object> d)
        {
            var c = new DestinoImpresora();
            // Absent or null keys read as empty strings.
            string S(string k) => d.TryGetValue(k, out var v) && v != null ? Convert.ToString(v) : "";
            c.Tipo = S("tipo").ToLowerInvariant(); c.Nombre = S("nombre"); c.Ip = S("ip");
            // Port and columns change only for positive integers; otherwise 9100 and 48 stay.
            if (int.TryParse(S("puerto"), out var p) && p > 0) c.Puerto = p;
            if (int.TryParse(S("columnas"), out var n) && n > 0) c.Columnas = n;
            // A JSON true arrives as «True» and lowercases to «true». Anything else, including an
            // absent key, means no drawer.
            c.Cajon = S("cajon").ToLowerInvariant() == "true";
            return c;
        }

        public void Guardar()
        {
            File.WriteAllText(Archivo, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            { ["tipo"] = Tipo, ["nombre"] = Nombre, ["ip"] = Ip, ["puerto"] = Puerto, ["columnas"] = Columnas, ["cajon"] = Cajon }), Encoding.UTF8);
        }

        /// <summary>
        /// Used in messages and in ParaLaCaja.
        /// </summary>
        public string Texto => Tipo == "red" ? $"la impresora de red {Ip}:{Puerto}"
            : Tipo == "windows" ? "la impresora «" + Nombre + "»" : "ninguna impresora";

        /// <summary>Lo que la caja necesita saber de la impresora; null sin impresora, como la báscula.</summary>
        public Dictionary<string, object> ParaLaCaja() => Configurada
            ? new Dictionary<string, object> { ["tipo"] = Tipo, ["texto"] = Texto, ["columnas"] = Columnas, ["cajon"] = Cajon } : null;

        /// <summary>Manda los bytes tal cual, sin tocarlos.</summary>
        public void Mandar(byte[] datos)
        {
            if (Tipo == "red")
            {
                using (var tcp = new TcpClient())
                {
                    try
                    {
                        // The connection gets 3 s. A time-out and a failed connection both become
                        // an IOException; Wait wraps the failure in an AggregateException, whose
                        // inner message is used.
                        if (!tcp.ConnectAsync(Ip, Puerto).Wait(3000)) throw new TimeoutException("no contestó en 3 s");
                    }
                    catch (Exception ex)
                    {
                        throw new IOException($"No se pudo conectar con la impresora {Ip}:{Puerto} (¿está encendida y en la red?): " +
                            (ex is AggregateException a ? a.InnerException.Message : ex.Message));
                    }
                    var s = tcp.GetStream();
                    // A write that stalls for 5 s throws. Disposing the TcpClient after Flush
                    // closes the connection.
                    s.WriteTimeout = 5000;
                    s.Write(datos, 0, datos.Length);
                    s.Flush();
                }
            }
            else if (Tipo == "windows") EnCrudo(Nombre, datos);
            else throw new InvalidOperationException("No hay impresora de tickets elegida: ábrela en «Impresora de tickets…» del icono de VALTAVO.");
        }

        /// <summary>Un ticket corto de prueba, al ancho elegido, con corte y, si se pidió, el pulso del cajón.</summary>
        public static byte[] Prueba(DestinoImpresora d)
        {
            var enc = Encoding.GetEncoding(1252);
            var b = new List<byte> { 0x1B, 0x40, 0x1B, 0x74, 16, 0x1B, 0x61, 1, 0x1B, 0x45, 1 };   // inicio, página 1252, centrado, negritas
            void T(string s) => b.AddRange(enc.GetBytes(s + "\n"));
            T("VALTAVO");
            b.AddRange(new byte[] { 0x1B, 0x45, 0 });
            T("Prueba de impresión");
            // The rule is as long as Columnas. At a width larger than the paper's line, it wraps
            // onto a second line.
            T(new string('-', d.Columnas));
            T(d.Columnas + " letras por renglón");
            T(DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            T(new string('-', d.Columnas));
            b.AddRange(new byte[] { 0x1B, 0x64, 4, 0x1D, 0x56, 66, 0 });   // avanza y corta
            if (d.Cajon) b.AddRange(new byte[] { 0x1B, 0x70, 0, 25, 250 });   // pulso del cajón
            return b.ToArray();
        }

        // --- en crudo por la cola de impresión de Windows ------------------------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DocInfo { public string Nombre = "Ticket VALTAVO"; public string Salida; public string Tipo = "RAW"; }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool OpenPrinter(string nombre, out IntPtr h, IntPtr def);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr h);
        /// <summary>
        /// DocInfo's three fields follow DOC_INFO_1 in order (document name, output file, data
        /// type), passed at level 1. The RAW type hands the bytes to the printer unchanged.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] static extern int StartDocPrinter(IntPtr h, int nivel, [In] DocInfo di);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndDocPrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool StartPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool WritePrinter(IntPtr h, byte[] datos, int n, out int escritos);

        /// <summary>
        /// The steps are open, start document, start page, write, end page, end document, close.
        /// The two finally blocks end the document and close the handle even when a step throws.
        /// </summary>
        static void EnCrudo(string impresora, byte[] datos)
        {
            if (!OpenPrinter(impresora, out IntPtr h, IntPtr.Zero))
                throw new IOException("Windows no encuentra la impresora «" + impresora + "» (código " + Marshal.GetLastWin32Error() + ").");
            try
            {
                if (StartDocPrinter(h, 1, new DocInfo()) == 0) throw new IOException("La impresora «" + impresora + "» no aceptó el ticket.");
                try
                {
                    StartPagePrinter(h);
                    // Success also requires every byte to be written; a partial write throws.
                    if (!WritePrinter(h, datos, datos.Length, out int n) || n != datos.Length)
                        throw new IOException("La impresora «" + impresora + "» no recibió todo el ticket.");
                    EndPagePrinter(h);
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }
    }
}

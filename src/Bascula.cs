using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ValtaVo
{
    /// <summary>Qué báscula hay y cómo hablarle, configurado con el puerto COM que el cable USB-serie crea.</summary>
    internal sealed class ConfigBascula
    {
        public string Puerto = "";
        public int Baudios = 9600;
        public string Formato = "8N1";
        public string Comando = "P";
        public bool Gramos;

        static string Archivo => System.IO.Path.Combine(Program.Carpeta, "bascula.json");
        public bool Configurada => Puerto.Length > 0;

        public static ConfigBascula Leer()
        {
            var c = new ConfigBascula();
            try
            {
                if (!System.IO.File.Exists(Archivo)) return c;
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    System.IO.File.ReadAllText(Archivo));
                string S(string k) => d.TryGetValue(k, out var v) && v != null ? Convert.ToString(v) : "";
                c.Puerto = S("puerto");
                if (int.TryParse(S("baudios"), out var b) && b > 0) c.Baudios = b;
                if (S("formato").Length == 3) c.Formato = S("formato");
                if (d.ContainsKey("comando")) c.Comando = S("comando");
                c.Gramos = S("gramos").ToLowerInvariant() == "true";
            }
            catch (Exception ex) { Program.Log("bascula.json: " + ex.Message); }
            return c;
        }

        public void Guardar()
        {
            System.IO.File.WriteAllText(Archivo, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            { ["puerto"] = Puerto, ["baudios"] = Baudios, ["formato"] = Formato, ["comando"] = Comando, ["gramos"] = Gramos }), Encoding.ASCII);
        }

        /// <summary>El tablero se lo llevan a la caja: solo lo que ella necesita.</summary>
        public Dictionary<string, object> ParaLaCaja() => Configurada
            ? new Dictionary<string, object> { ["puerto"] = Puerto, ["gramos"] = Gramos } : null;

        static readonly Dictionary<string, string> Comandos = new Dictionary<string, string>
        { ["P"] = "P", ["W"] = "W", ["ENQ"] = "\x05", ["SI"] = "$", ["CR"] = "\r", [""] = "" };

        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>Le pide el peso una vez y devuelve lo que llegue, tal cual.</summary>
        public string LeerTexto()
        {
            var paridad = Formato.Length > 1 && Formato[1] == 'E' ? Parity.Even
                : Formato.Length > 1 && Formato[1] == 'O' ? Parity.Odd : Parity.None;
            using (var sp = new SerialPort(Puerto, Baudios, paridad, Formato.StartsWith("7") ? 7 : 8, StopBits.One)
                { ReadTimeout = 60, WriteTimeout = 500, Encoding = Latin1 })
            {
                try { sp.Open(); }
                catch (Exception ex) { throw new System.IO.IOException("No se pudo abrir " + Puerto +
                    " (¿lo usa otro programa o se desconectó?): " + ex.Message); }
                string pedido = Comandos.TryGetValue(Comando ?? "P", out var c) ? c : "P";
                if (pedido.Length > 0) sp.Write(pedido);
                var texto = new StringBuilder();
                var espera = System.Diagnostics.Stopwatch.StartNew();
                var b = new byte[256];
                while (espera.ElapsedMilliseconds < 900)
                {
                    try { int n = sp.Read(b, 0, b.Length); if (n > 0) texto.Append(Latin1.GetString(b, 0, n)); }
                    catch (TimeoutException) { /* lo que llegue basta */ }
                    string s = texto.ToString();
                    // basta con una línea con número
                    if ((pedido.Length == 0 && Regex.IsMatch(s, @"\d[.,]?\d*\s*(kg|lb|g)?\s*[\r\n]", RegexOptions.IgnoreCase))
                        || (pedido.Length > 0 && Regex.IsMatch(s, @"[\r\n]") && Regex.IsMatch(s, @"\d"))) break;
                }
                return texto.ToString();
            }
        }
    }

    /// <summary>Lo que muestra «Báscula»: qué puerto, a qué velocidad y cómo se le pide el peso.</summary>
    internal sealed class VentanaBascula : Form
    {
        public ConfigBascula Elegida { get; private set; }
        private readonly ComboBox puerto = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        private readonly ComboBox baudios = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        private readonly ComboBox formato = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
        private readonly ComboBox comando = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private readonly CheckBox gramos = new CheckBox { Text = "La báscula manda gramos", AutoSize = true };
        private readonly Label estado = new Label { AutoSize = false, Width = 430, Height = 44, ForeColor = Color.DimGray };

        public VentanaBascula(ConfigBascula actual)
        {
            Text = "Báscula · VALTAVO";
            Icon = Program.Icono();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(470, 330);
            Font = new Font("Segoe UI", 9.5f);

            foreach (string p in SerialPort.GetPortNames())
                if (!puerto.Items.Contains(p)) puerto.Items.Add(p);
            puerto.Items.Add("(ninguna: sin báscula)");
            puerto.SelectedItem = actual.Configurada && puerto.Items.Contains(actual.Puerto) ? actual.Puerto : null;
            if (puerto.SelectedIndex < 0) puerto.SelectedIndex = 0;

            baudios.Items.AddRange(new object[] { "9600", "4800", "2400", "19200", "38400" });
            baudios.SelectedItem = actual.Baudios.ToString();
            if (baudios.SelectedIndex < 0) baudios.SelectedIndex = 0;

            formato.Items.AddRange(new object[] { "8 bits, sin paridad (8N1)", "7 bits, paridad par (7E1)", "7 bits, paridad impar (7O1)" });
            formato.SelectedIndex = actual.Formato == "7E1" ? 1 : actual.Formato == "7O1" ? 2 : 0;

            foreach (var c in Comandos) comando.Items.Add(c.Texto);
            comando.SelectedIndex = Math.Max(0, Array.FindIndex(Comandos, c => c.Comando == actual.Comando));
            gramos.Checked = actual.Gramos;

            int y = 14;
            void Fila(string texto, Control c) { Controls.Add(new Label { Text = texto, Location = new Point(14, y + 4), AutoSize = true }); c.Location = new Point(150, y); Controls.Add(c); y += 34; }
            Controls.Add(new Label { Text = "La báscula conectada a esta computadora", Location = new Point(14, y), AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            y += 30;
            Fila("Puerto COM", puerto);
            Fila("Velocidad", baudios);
            Fila("Formato", formato);
            Fila("Cómo pide el peso", comando);
            gramos.Location = new Point(150, y); Controls.Add(gramos); y += 30;
            estado.Location = new Point(14, y); Controls.Add(estado); y += 48;

            var probar = new Button { Text = "Leer peso de prueba", Width = 150, Height = 30, Location = new Point(14, y) };
            var guardar = new Button { Text = "Guardar", Width = 100, Height = 30, Location = new Point(248, y) };
            var cerrar = new Button { Text = "Cancelar", Width = 100, Height = 30, Location = new Point(356, y), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { probar, guardar, cerrar });
            CancelButton = cerrar; AcceptButton = guardar;

            if (SerialPort.GetPortNames().Length == 0)
                estado.Text = "Windows no ve ningún puerto COM: conecta la báscula (y su cable USB-serie) y vuelve a abrir esta ventana.";

            probar.Click += (s, e) =>
            {
                var p = Armar();
                if (!p.Configurada) { estado.ForeColor = Color.Firebrick; estado.Text = "Elige el puerto COM de la báscula."; return; }
                try
                {
                    string r = p.LeerTexto();
                    estado.ForeColor = r.Trim().Length > 0 ? Color.DarkGreen : Color.Firebrick;
                    estado.Text = r.Trim().Length > 0
                        ? "La báscula contestó: «" + Regex.Replace(r, @"[\x00-\x1f]", " ").Trim() + "»"
                        : "La báscula no contestó: revisa el cable, la velocidad y el comando.";
                }
                catch (Exception ex) { estado.ForeColor = Color.Firebrick; estado.Text = ex.Message; }
            };

            guardar.Click += (s, e) =>
            {
                try { var p = Armar(); p.Guardar(); Elegida = p; DialogResult = DialogResult.OK; Close(); }
                catch (Exception ex) { estado.ForeColor = Color.Firebrick; estado.Text = "No se pudo guardar: " + ex.Message; }
            };
        }

        ConfigBascula Armar() => new ConfigBascula
        {
            Puerto = puerto.SelectedIndex == puerto.Items.Count - 1 ? "" : (string)puerto.SelectedItem,
            Baudios = int.Parse((string)baudios.SelectedItem),
            Formato = formato.SelectedIndex == 1 ? "7E1" : formato.SelectedIndex == 2 ? "7O1" : "8N1",
            Comando = Comandos[comando.SelectedIndex].Comando,
            Gramos = gramos.Checked,
        };

        static readonly (string Comando, string Texto)[] Comandos =
        {
            ("P", "Manda «P» (Torrey, Rhino, la mayoría)"),
            ("W", "Manda «W» (CAS, Ohaus…)"),
            ("ENQ", "Manda ENQ (Toledo, Mettler)"),
            ("SI", "Manda «$»"),
            ("CR", "Manda Enter"),
            ("", "No manda nada: la báscula lo envía sola"),
        };
    }
}

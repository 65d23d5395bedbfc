using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ValtaVo
{
    /// <summary>Lo que muestra «Video de la caja»: a qué NVR le pregunta el video y configurarlo.</summary>
    internal sealed class VentanaVideo : Form
    {
        public ConfigVideo Guardada { get; private set; }
        private readonly TextBox nvr = new TextBox { Width = 170 };
        private readonly TextBox puerto = new TextBox { Width = 60 };
        private readonly TextBox usuario = new TextBox { Width = 170 };
        private readonly TextBox clave = new TextBox { Width = 170, UseSystemPasswordChar = true };
        private readonly TextBox plantilla = new TextBox { Width = 300 };
        private readonly Label estado = new Label { AutoSize = false, Width = 470, Height = 54, ForeColor = Color.DimGray };
        private readonly Label ligado = new Label { AutoSize = false, Width = 470, Height = 36 };
        private readonly Label ff = new Label { AutoSize = true };

        public VentanaVideo(AgenteVideo agente)
        {
            var datos = agente.Config;
            Text = "Video de la caja · VALTAVO";
            Icon = Program.Icono();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(500, 420);
            Font = new Font("Segoe UI", 9.5f);
            TopMost = true;

            ligado.Text = datos.Ligado
                ? $"Agente de video ligado: {datos.Nombre}"
                : "Este programa todavía no es el agente de video. Lígalo en la caja: Configuración → Video de la caja → «Usar este programa como agente».";
            ligado.ForeColor = datos.Ligado ? Color.DarkGreen : Color.Firebrick;
            nvr.Text = datos.Nvr; puerto.Text = datos.Puerto.ToString(); usuario.Text = datos.Usuario;
            plantilla.Text = datos.Plantilla;

            y = 12;
            ligado.Location = new Point(14, y); Controls.Add(ligado); y += 40;
            Fila("", nvr); Fila("", puerto); Fila("", usuario); Fila("", clave);
            // la clave no se muestra guardada: si se deja vacía se queda la de antes
            Controls.Add(new Label { Text = datos.Clave.Length > 0 ? "(vacía = dejar la que ya está)" : "",
                Location = new Point(346, y - 28), AutoSize = true, ForeColor = Color.DimGray });
            Fila("", plantilla);
            Controls.Add(new Label { Text = "Hikvision por omisión; {canal}, {desde} y {hasta} se llenan solos.",
                Location = new Point(170, y - 6), AutoSize = true, ForeColor = Color.DimGray, Font = new Font(Font.FontFamily, 8f) });
            y += 16;

            ff.Location = new Point(14, y + 4); Controls.Add(ff);
            instalar = new Button { Text = "Instalar ffmpeg", Width = 120, Height = 28, Location = new Point(250, y) };
            var revisar = new Button { Text = "Revisar", Width = 80, Height = 28, Location = new Point(376, y) };
            Controls.AddRange(new Control[] { instalar, revisar });
            y += 38;
            VerFfmpeg();
            instalar.Click += (s, e) => { Ffmpeg.Instalar(); estado.Text = "Se abrió la instalación de ffmpeg. Al terminar, oprime «Revisar»."; };
            revisar.Click += (s, e) => VerFfmpeg();

            estado.Location = new Point(14, y); Controls.Add(estado); y += 58;
            estado.Text = "Estado: " + agente.Estado +
                (agente.UltimoContacto.HasValue ? $" · última consulta {agente.UltimoContacto:HH:mm:ss}" : "");

            var probar = new Button { Text = "Probar el NVR (10 s)", Width = 150, Height = 30, Location = new Point(14, y) };
            var guardar = new Button { Text = "Guardar", Width = 100, Height = 30, Location = new Point(276, y) };
            var cerrar = new Button { Text = "Cerrar", Width = 100, Height = 30, Location = new Point(384, y), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { probar, guardar, cerrar });
            CancelButton = cerrar;

            // la conexión al NVR no va en el hilo de la ventana, que si no dice «no responde»
            probar.Click += async (s, e) =>
            {
                var prueba = Leer();
                if (prueba.Nvr.Length == 0 || prueba.Usuario.Length == 0)
                {
                    estado.ForeColor = Color.Firebrick; estado.Text = "Escribe la IP del NVR y el usuario."; return;
                }
                probar.Enabled = false;
                estado.ForeColor = Color.DimGray; estado.Text = "Probando… (hasta un minuto)";
                string resultado = await System.Threading.Tasks.Task.Run(() => AgenteVideo.Probar(prueba));
                estado.ForeColor = resultado.StartsWith("✔") ? Color.DarkGreen : Color.Firebrick;
                estado.Text = resultado; probar.Enabled = true;
            };

            guardar.Click += (s, e) =>
            {
                var nuevo = Leer();
                if (nuevo.Nvr.Length == 0 || nuevo.Usuario.Length == 0)
                {
                    estado.ForeColor = Color.Firebrick; estado.Text = "Escribe la IP del NVR y el usuario."; return;
                }
                try { nuevo.Guardar(); Guardada = nuevo; DialogResult = DialogResult.OK; Close(); }
                catch (Exception ex) { estado.ForeColor = Color.Firebrick; estado.Text = "No se pudo guardar: " + ex.Message; }
            };
        }

        void Fila(string t, Control x)
        {
            Controls.Add(new Label { Text = t, Location = new Point(14, y + 4), AutoSize = true });
            x.Location = new Point(170, y); Controls.Add(x); y += 32;
        }

        int y;
        Button instalar;

        void VerFfmpeg()
        {
            string f = Ffmpeg.Buscar();
            ff.Text = f != null ? "ffmpeg: instalado ✔" : "ffmpeg: falta (lo usa para bajar el video)";
            ff.ForeColor = f != null ? Color.DarkGreen : Color.Firebrick;
            instalar.Enabled = f == null;
        }

        ConfigVideo Leer()
        {
            var c = ConfigVideo.Leer();
            c.Nvr = nvr.Text.Trim(); c.Usuario = usuario.Text.Trim();
            c.Puerto = int.TryParse(puerto.Text, out var p) && p > 0 ? p : 554;
            if (plantilla.Text.Trim().Length > 0) c.Plantilla = plantilla.Text.Trim();
            if (clave.Text.Length > 0) c.Clave = clave.Text; // si se deja vacía se queda la de antes
            return c;
        }
    }
}

/*
 * Shows whose licence this computer has in a small top-most dialog that closes itself 6 s after
 * appearing, or on «Entrar». The constructor stacks the five labels and places the button under
 * them. Actualizar fills the texts and can be called again to refresh them while the dialog is
 * open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValtaVo
{
    /// <summary>La bienvenida al abrir: de quién es la licencia; se cierra sola en unos segundos o con «Entrar».</summary>
    internal sealed class Bienvenida : Form
    {
        private readonly Label negocio = new Label { AutoSize = false, Width = 440, Height = 34, Font = new Font("Segoe UI", 16f, FontStyle.Bold) };
        private readonly Label titular = new Label { AutoSize = false, Width = 440, Height = 40 };
        private readonly Label texto = new Label { AutoSize = false, Width = 440, Height = 44 };
        private readonly Label detalle = new Label { AutoSize = false, Width = 440, Height = 40, ForeColor = Color.DimGray };
        private readonly Label estado = new Label { AutoSize = false, Width = 440, Height = 24, ForeColor = Color.DarkGreen };
        private readonly Timer reloj = new Timer { Interval = 6000 };

        public Bienvenida(DatosLicencia datos)
        {
            Text = "VALTAVO";
            Icon = Program.Icono();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(470, 260);
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.White;
            TopMost = true;

            int y = 14;
            // The labels go down with 4 px gaps, so y ends at 14 + 182 + 20 = 216. The button sits
            // at 220 and ends at 252, inside the 260 px client area.
            foreach (Label l in new[] { negocio, titular, texto, detalle, estado })
            {
                l.Location = new Point(14, y); Controls.Add(l); y += l.Height + 4;
            }
            var entrar = new Button { Text = "Entrar a la caja", Width = 140, Height = 32, Location = new Point(316, y + 4) };
            Controls.Add(entrar);
            AcceptButton = entrar;
            entrar.Click += (s, e) => Close();
            // Se cierra sola para que la caja nunca quede escondida detrás.
            reloj.Tick += (s, e) => { reloj.Stop(); Close(); };
            // The 6 s count from display, not from construction. The timer is disposed when the
            // form closes.
            Shown += (s, e) => reloj.Start();
            FormClosed += (s, e) => reloj.Dispose();
            Actualizar(datos);
        }

        public void Actualizar(DatosLicencia d)
        {
            // Without a licence, or with an empty business name, a generic greeting is shown.
            negocio.Text = d.Hay && d.Negocio.Length > 0 ? d.Negocio : "Bienvenido a VALTAVO";
            titular.Text = d.Hay ? "Licencia de " + d.Titular : "Todavía no hay licencia en esta computadora: se muestra al iniciar sesión.";
            texto.Text = d.Texto;
            detalle.Text = d.Detalle;
            estado.Text = d.Estado;
        }
    }
}

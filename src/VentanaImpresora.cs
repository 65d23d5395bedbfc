/*
 * Shows a small dialog for choosing where receipts print: a printer installed in Windows, or a
 * network printer given by IP and port. It also sets the paper width in columns and whether the
 * cash drawer opens. The constructor fills the controls from the current destination, stacks them
 * top to bottom through Bloque, and wires the buttons. Both the test and save buttons build a new
 * destination through Armar. Test only sends a sample ticket. Save calls Guardar, and only if that
 * succeeds does it set Elegido and close with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValtaVo
{
    // Pantalla chica para decirle a la caja por dónde imprimir los tickets.
    internal sealed class VentanaImpresora : Form
    {
        /// <summary>
        /// Stays null unless the save button's Guardar call completed, so callers should read it
        /// only after an OK result.
        /// </summary>
        public DestinoImpresora Elegido { get; private set; }

        /// <summary>
        /// Both radio buttons are added directly to the form, so WinForms treats them as one group
        /// and, once they are on it, checking one unchecks the other.
        /// </summary>
        private readonly RadioButton porWindows = new RadioButton { Text = "Impresora instalada en Windows (USB)", AutoSize = true, Checked = true };
        private readonly ComboBox lista = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
        private readonly RadioButton porRed = new RadioButton { Text = "Impresora de red (cable de red o WiFi)", AutoSize = true };
        private readonly TextBox ip = new TextBox { Width = 160 };
        /// <summary>
        /// 9100 is also the value Armar falls back on when the text is not a positive number.
        /// </summary>
        private readonly TextBox puerto = new TextBox { Width = 60, Text = "9100" };
        private readonly ComboBox ancho = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly CheckBox cajon = new CheckBox { Text = "Abrir el cajón de dinero conectado a esta impresora", AutoSize = true };
        /// <summary>
        /// With AutoSize off and a fixed 420×40 size, long messages wrap inside the 44 px that
        /// Bloque reserves for this label.
        /// </summary>
        private readonly Label estado = new Label { AutoSize = false, Width = 420, Height = 40, ForeColor = Color.DimGray };

        public VentanaImpresora(DestinoImpresora actual)
        {
            Text = "Impresora de tickets · VALTAVO";
            Icon = Program.Icono();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 360);
            Font = new Font("Segoe UI", 9.5f);

            foreach (var n in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                lista.Items.Add(n);
            // A new PrinterSettings starts on the system default printer, so PrinterName gives
            // that printer's name.
            var defecto = new System.Drawing.Printing.PrinterSettings().PrinterName;
            // Selection order: the saved Windows printer if it is still installed, else the
            // default printer, else nothing. A saved network destination skips straight to the
            // default.
            lista.SelectedItem = actual.Tipo == "windows" && lista.Items.Contains(actual.Nombre) ? actual.Nombre
                               : lista.Items.Contains(defecto) ? defecto : null;
            // If neither name matched, falls back to the first installed printer. With no
            // printers, the list stays empty and Armar will refuse.
            if (lista.SelectedIndex < 0 && lista.Items.Count > 0) lista.SelectedIndex = 0;

            ancho.Items.AddRange(new object[] { "80 mm · 48 letras", "80 mm · 42 letras", "58 mm · 32 letras" });
            // Maps columns to list position: 42→1, 32→2, and anything else, including 48 or 0, →0.
            // Armar applies the reverse map, so the item order must match both.
            ancho.SelectedIndex = actual.Columnas == 42 ? 1 : actual.Columnas == 32 ? 2 : 0;
            cajon.Checked = actual.Cajon;

            // Only "red" switches the radio. This happens before the radios have a parent, so
            // porWindows is unchecked by hand, and before the CheckedChanged handlers exist,
            // which is why AlternarOrigen is called by hand later.
            if (actual.Tipo == "red") { porRed.Checked = true; porWindows.Checked = false; ip.Text = actual.Ip; puerto.Text = actual.Puerto.ToString(); }

            // Running top edge. Traced: title 14, porWindows 42, list 68, porRed 104, IP row 130,
            // width row 168, drawer 202, status 232, buttons 276.
            var y = 14;
            Bloque(new Label { Text = "¿Por dónde imprime los tickets esta caja?", AutoSize = true, Font = new Font(Font, FontStyle.Bold) }, 14, 28, ref y);
            Bloque(porWindows, 14, 26, ref y);
            Bloque(lista, 34, 36, ref y);
            Bloque(porRed, 14, 26, ref y);
            var filaIp = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            filaIp.Controls.Add(new Label { Text = "IP", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
            filaIp.Controls.Add(ip);
            filaIp.Controls.Add(new Label { Text = "Puerto", AutoSize = true, Margin = new Padding(10, 6, 4, 0) });
            filaIp.Controls.Add(puerto);
            Bloque(filaIp, 30, 38, ref y);
            var filaAncho = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            filaAncho.Controls.Add(new Label { Text = "Ancho del papel", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            filaAncho.Controls.Add(ancho);
            Bloque(filaAncho, 14, 34, ref y);
            Bloque(cajon, 14, 30, ref y);
            Bloque(estado, 14, 44, ref y);

            var probar = new Button { Text = "Imprimir prueba", Width = 130, Height = 30 };
            var guardar = new Button { Text = "Guardar", Width = 100, Height = 30 };
            // Its DialogResult closes the modal dialog directly, and CancelButton maps Escape to
            // it, leaving Elegido null.
            var cancelar = new Button { Text = "Cancelar", Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
            probar.Location = new Point(14, y); guardar.Location = new Point(238, y); cancelar.Location = new Point(346, y);
            Controls.AddRange(new Control[] { probar, guardar, cancelar });
            CancelButton = cancelar; AcceptButton = guardar;

            porWindows.CheckedChanged += (s, e) => AlternarOrigen();
            porRed.CheckedChanged += (s, e) => AlternarOrigen();
            // Sets the initial enabled state, since the radio change made in the constructor fired
            // no handler.
            AlternarOrigen();

            probar.Click += (s, e) =>
            {
                var d = Armar(); if (d == null) return;
                // A test never saves. A printing error is shown in red and the dialog stays open
                // for another try.
                try { d.Mandar(DestinoImpresora.Prueba(d)); estado.ForeColor = Color.DarkGreen; estado.Text = "Prueba enviada. Si salió bien, oprime Guardar."; }
                catch (Exception ex) { estado.ForeColor = Color.Firebrick; estado.Text = ex.Message; }
            };
            guardar.Click += (s, e) =>
            {
                var d = Armar(); if (d == null) return;
                // Elegido and OK are set only after Guardar returns. If it throws, the dialog
                // stays open showing the error.
                try { d.Guardar(); Elegido = d; DialogResult = DialogResult.OK; Close(); }
                catch (Exception ex) { estado.ForeColor = Color.Firebrick; estado.Text = "No se pudo guardar: " + ex.Message; }
            };
        }

        /// <summary>
        /// Builds a fresh destination from the controls. It returns null after writing a red hint
        /// to estado when no printer is selected in Windows mode, or the IP does not parse in
        /// network mode.
        /// </summary>
        private DestinoImpresora Armar()
        {
            var d = new DestinoImpresora { Columnas = ancho.SelectedIndex == 1 ? 42 : ancho.SelectedIndex == 2 ? 32 : 48, Cajon = cajon.Checked };
            if (porWindows.Checked)
            {
                if (lista.SelectedItem == null) { estado.ForeColor = Color.Firebrick; estado.Text = "Elige la impresora de la lista."; return null; }
                d.Tipo = "windows"; d.Nombre = (string)lista.SelectedItem;
            }
            else
            {
                // IPAddress.TryParse accepts IPv4 or IPv6 literals only, so a host name is
                // rejected here.
                if (!System.Net.IPAddress.TryParse(ip.Text.Trim(), out _))
                { estado.ForeColor = Color.Firebrick; estado.Text = "Escribe la IP de la impresora (viene en su hoja de autoprueba)."; return null; }
                d.Tipo = "red"; d.Ip = ip.Text.Trim();
                // For example, "abc", "0" or "-5" become 9100, while "9101" stays 9101.
                d.Puerto = int.TryParse(puerto.Text, out int p) && p > 0 ? p : 9100;
            }
            return d;
        }

        /// <summary>
        /// Places the control at (x, y), adds it to the form and advances y by alto, so the order
        /// of calls fixes the vertical order.
        /// </summary>
        private void Bloque(Control c, int x, int alto, ref int y)
        {
            c.Location = new Point(x, y);
            Controls.Add(c);
            y += alto;
        }

        private void AlternarOrigen()
        {
            lista.Enabled = porWindows.Checked;
            ip.Enabled = puerto.Enabled = porRed.Checked;
        }
    }
}

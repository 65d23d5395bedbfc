/*
 * Installs the program for the current user. After confirmation, and after checking that no
 * running copy holds the named mutex, it copies the running executable to the install path. It can
 * also save the configuration, and it creates desktop and Start menu shortcuts through the
 * WScript.Shell COM object. Next it asks about starting with Windows, which AlEncender stores
 * under the user's Run key, repairs older shortcuts and launches the installed copy. A failure
 * while copying or creating the desktop shortcut stops with an error and returns false.
 * LimpiarAccesosViejos leaves a flag file so unforced calls repair only once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ValtaVo
{
    // La instalación NO necesita administrador: los accesos y el arranque
    // son del propio usuario.
    internal static class Instalador
    {
        /// <summary>
        /// Serves both as the Run value name and as the message box title.
        /// </summary>
        private const string Nombre = "VALTAVO";
        private const string LlaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool Instalar(Config cfg)
        {
            var quiere = MessageBox.Show(
                "Se va a instalar VALTAVO en esta computadora.\n\n" +
                "• Crea el ícono «VALTAVO» en el Escritorio y en el menú Inicio.\n" +
                "• No necesita permisos de administrador ni instala nada más.\n" +
                "• Se actualiza solo cada vez que se abre.\n\n¿Instalar?",
                "Instalar VALTAVO " + Program.VersionTexto, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Answering No or closing the box returns false before anything on disk changes.
            if (quiere != DialogResult.Yes) return false;

            // Si hay otra copia abierta no se puede reemplazar el archivo.
            if (System.Threading.Mutex.TryOpenExisting(@"Local\VALTAVO-caja", out var mutex))
            {
                // The mutex was opened only to detect a running copy, so it is released at once.
                mutex.Dispose();
                MessageBox.Show("VALTAVO está abierto en esta computadora. Ciérralo (botón X de la ventana de la caja) y vuelve a abrir el instalador.",
                    Nombre, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            try
            {
                Directory.CreateDirectory(Program.Carpeta);
                // Overwrite is true so installing again over an earlier copy replaces the
                // executable.
                File.Copy(Application.ExecutablePath, Program.ExeInstalado, true);
                // When the origin is the default one, no configuration is written here.
                if (cfg.Origen != Config.OrigenPorOmision) cfg.Guardar();   // conserva la URL elegida
                // A desktop shortcut failure aborts through the outer catch, while a Start menu
                // failure below is only logged.
                CrearAcceso(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VALTAVO.lnk"));
                try { CrearAcceso(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "VALTAVO.lnk")); }
                catch (Exception ex) { Program.Log("Menú Inicio: " + ex.Message); }
                Program.Log("Instalado " + Program.VersionTexto + " en " + Program.ExeInstalado);
            }
            catch (Exception ex)
            {
                Program.Log("Instalación falló: " + ex);
                MessageBox.Show("No se pudo instalar VALTAVO:\n\n" + ex.Message, Nombre, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Asked only after the copy succeeded, so a Run value never points at a missing file.
            // Assigning writes or deletes the value immediately.
            AlEncender = MessageBox.Show("¿Abrir VALTAVO solo al encender la computadora?", Nombre,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

            // forzar makes the repair ignore its flag file, so it runs on every install.
            LimpiarAccesosViejos(forzar: true);   // accesos de versiones anteriores
            MessageBox.Show("Listo: VALTAVO quedó instalado. Ya se abre la caja.\n\nLa primera vez inicia sesión con tu correo y contraseña.",
                Nombre, MessageBoxButtons.OK, MessageBoxIcon.Information);

            Process.Start(new ProcessStartInfo(Program.ExeInstalado)
            {
                UseShellExecute = true,
                WorkingDirectory = Program.Carpeta,
            });
            return true;
        }

        public static bool AlEncender
        {
            get
            {
                // A missing key gives null and therefore false. Any value under the name counts as
                // enabled, whatever its content.
                using var k = Registry.CurrentUser.OpenSubKey(LlaveRun);
                return k?.GetValue(Nombre) != null;
            }
            set
            {
                // CreateSubKey opens the key writable or creates it. The path is quoted so a
                // folder with spaces stays one argument before "--inicio". Deleting is guarded
                // because DeleteValue throws when the value is absent.
                using var k = Registry.CurrentUser.CreateSubKey(LlaveRun);
                if (value)
                    k.SetValue(Nombre, "\"" + Program.ExeInstalado + "\" --inicio");
                else if (k.GetValue(Nombre) != null)
                    k.DeleteValue(Nombre);
            }
        }

        private static void CrearAcceso(string archivo)
        {
            // CreateShortcut opens the .lnk at that path, or a new one, and Save writes it, so
            // calling this on an existing shortcut re-targets it in place.
            dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = sh.CreateShortcut(archivo);
            link.TargetPath = Program.ExeInstalado;
            link.WorkingDirectory = Program.Carpeta;
            link.IconLocation = Program.ExeInstalado + ",0";
            link.Description = "VALTAVO - punto de venta";
            link.Save();
        }

        // Las versiones anteriores abrían la caja con wscript: se quitan esos
        // accesos del arranque y los anclados a la barra de tareas se apuntan al .exe.
        public static void LimpiarAccesosViejos(bool forzar = false)
        {
            // The flag's existence means the repair already ran. Its content is only a sortable
            // timestamp.
            var bandera = Path.Combine(Program.Carpeta, "accesos-revisados.txt");
            if (!forzar && File.Exists(bandera)) return;
            try
            {
                dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                foreach (var lnk in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "VALTAVO*.lnk"))
                {
                    dynamic l = sh.CreateShortcut(lnk);
                    // A null target counts as empty and never matches. The suffix test ignores
                    // case.
                    if (((string)l.TargetPath ?? "").EndsWith("wscript.exe", StringComparison.OrdinalIgnoreCase))
                    { File.Delete(lnk); Program.Log("Quitado del arranque: " + lnk); }
                }
                var quick = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                         @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
                // The pinned taskbar folder may not exist. Checking first keeps an exception from
                // skipping the flag write.
                if (Directory.Exists(quick))
                    foreach (var lnk in Directory.GetFiles(quick, "VALTAVO*.lnk"))
                    {
                        dynamic l = sh.CreateShortcut(lnk);
                        if (((string)l.TargetPath ?? "").EndsWith("wscript.exe", StringComparison.OrdinalIgnoreCase))
                        { CrearAcceso(lnk); Program.Log("Barra de tareas apuntada al .exe: " + lnk); }
                    }
                // Written only if every step above succeeded. Otherwise the error is logged and
                // the next unforced call tries again.
                File.WriteAllText(bandera, DateTime.Now.ToString("s"));
            }
            catch (Exception ex) { Program.Log("Accesos viejos: " + ex.Message); }
        }
    }
}

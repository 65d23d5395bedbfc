/*
 * Tests the scale end to end. lineas.c is compiled into a library preloaded into a separate mono
 * run of the program. socat creates a pseudoterminal that answers a weight line for the bytes it
 * reads, and the test asks for the weight over standard input, as the page would. With socat
 * stopped, the same request must return ok false, no text, and an error naming the port. gcc,
 * socat and mono must be on the path.
 */
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Xunit;

namespace ValtaVo.Pruebas
{
    /// <summary>
    /// La báscula: un par de pseudoterminales de socat hace de báscula serial que contesta el peso. El programa corre
    /// aparte, con las líneas de módem de stubs/bascula, y la página le habla por la entrada y la salida estándar.
    /// </summary>
    public class BasculaPruebas : Prueba
    {
        /// <summary>
        /// Starts the program in portable mode, sends one weight request with id 5, and reads
        /// output lines until one has tipo "peso". Returns null if the output ends first.
        /// </summary>
        static Dictionary<string, object> Peso(string origen, string lineas)
        {
            var p = new ProcessStartInfo("mono", "\"" + typeof(VentanaCaja).Assembly.Location + "\" --portable --url=" + origen)
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // LD_PRELOAD loads the compiled library into the mono process.
            p.EnvironmentVariables["LD_PRELOAD"] = lineas;
            // The Proceso wrapper kills the program when the block ends, even if no weight reply
            // came.
            using (var caja = Process.Start(p))
            using (new Proceso(caja))
            {
                caja.StandardInput.WriteLine("{\"tipo\":\"peso?\",\"id\":5}");
                // Without Flush, the request could sit in the buffer and the read loop would wait
                // for nothing.
                caja.StandardInput.Flush();
                string l;
                while ((l = caja.StandardOutput.ReadLine()) != null)
                {
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l);
                    // Messages of any other type are skipped.
                    if ((string)d["tipo"] == "peso") return d;
                }
                return null;
            }
        }

        [Fact]
        public void ElPesoSeLeeDeLaBasculaYSinBasculaVaElError()
        {
            // The scale's port is the link socat creates inside the test folder.
            string puerto = Path.Combine(Carpeta, "bascula"), lineas = Path.Combine(Carpeta, "lineas.so");
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-shared -fPIC -o \"" + lineas + "\" \"" + Path.Combine(Raiz, "stubs", "bascula", "lineas.c") + "\" -ldl") { UseShellExecute = false, RedirectStandardError = true }))
                Assert.True(gcc.WaitForExit(30000) && gcc.ExitCode == 0, "no compiló stubs/bascula/lineas.c: " + gcc.StandardError.ReadToEnd());
            // The scale settings are saved before the program starts, so its run reads this port.
            new ConfigBascula { Puerto = puerto }.Guardar();
            using (var origen = new Origen())
            {
                // The SYSTEM command answers "1.250 kg" for each byte it reads, so the request
                // written by the program gets a reply.
                using (Correr("socat", "pty,raw,echo=0,link=" + puerto + " \"SYSTEM:while dd bs=1 count=1 2>/dev/null | grep -q .; do echo 1.250 kg; done\""))
                {
                    // socat creates the link asynchronously. Waiting for it avoids a run that
                    // fails only because the link does not exist yet.
                    Assert.True(Esperar(() => File.Exists(puerto)), "socat no abrió la báscula");
                    var r = Peso(origen.Direccion, lineas);
                    // JavaScriptSerializer yields an int for the id, so it compares equal to 5.
                    Assert.Equal(5, r["id"]);
                    // If the read failed, the reply's error becomes the assertion message.
                    Assert.True((bool)r["ok"], r["error"] as string);
                    Assert.Contains("1.250 kg", (string)r["texto"]);
                }
                // Sin la báscula conectada, la página recibe el error y ningún peso.
                var sin = Peso(origen.Direccion, lineas);
                // socat was killed when its using block ended, so the port no longer exists.
                Assert.Equal(false, sin["ok"]);
                Assert.Null(sin["texto"]);
                Assert.Contains("No se pudo abrir " + puerto, (string)sin["error"]);
            }
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Xunit;

namespace ValtaVo.Pruebas
{
    /// <summary>El agente de video con los suplentes de stubs/: el servidor de video y el NVR (RTSP de GStreamer).</summary>
    public class VideoPruebas : Prueba
    {
        static Proceso Servidor(int puerto, string llave, string carpeta) =>
            Correr("python3", $"stubs/video/servidor.py {puerto} {llave} \"{carpeta}\"", puerto);

        [Fact]
        public void ElAgenteLigadoTraeElVideoDelNvrYLoEntrega()
        {
            int pServidor = PuertoLibre(), pNvr = PuertoLibre();
            string recibidos = Path.Combine(Carpeta, "recibidos");
            using (Servidor(pServidor, "llave-1", recibidos))
            using (Correr("/usr/bin/python3", "stubs/nvr/nvr.py " + pNvr, pNvr))
            using (var origen = new Origen())
            {
                new ConfigVideo { Nvr = "127.0.0.1", Puerto = pNvr, Usuario = "admin", Clave = "x" }.Guardar();
                using (var caja = new Caja(origen.Direccion))
                {
                    caja.Decir("{\"tipo\":\"video-agente\",\"servidor\":\"http://127.0.0.1:" + pServidor + "/\",\"nombre\":\"Caja 1\",\"llave\":\"llave-1\"}");
                    var v = caja.Abierta<VentanaVideo>();
                    caja.En(() => v.Close());
                    Assert.True(ConfigVideo.Leer().Ligado);
                    Assert.StartsWith("✔", AgenteVideo.Probar(ConfigVideo.Leer()));

                    string id;
                    using (var w = new WebClient())
                        id = (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(w.UploadString(
                            "http://127.0.0.1:" + pServidor + "/video/pedir", "{\"canal\":2,\"desde\":\"2026-01-01T10:00:00\",\"hasta\":\"2026-01-01T10:00:02\"}"))["id"];
                    string mp4 = Path.Combine(recibidos, id + ".mp4");
                    Assert.True(Esperar(() => File.Exists(mp4) && new FileInfo(mp4).Length > 1000, 45000), "el video no llegó al servidor\n" + Bitacora);
                }
            }
        }

        [Fact]
        public void LaPlantillaSeLlenaYLosErroresSeDicen()
        {
            var c = new ConfigVideo { Nvr = "10.0.0.9", Usuario = "ad min", Clave = "p@ss:1" };
            DateTime desde = new DateTime(2026, 3, 4, 5, 6, 7), hasta = desde.AddSeconds(30);
            Assert.Equal("rtsp://ad%20min:p%40ss%3A1@10.0.0.9:554/Streaming/tracks/301?starttime=20260304T050607Z&endtime=20260304T050637Z",
                AgenteVideo.Direccion(c, 3, desde, hasta));
            c.Plantilla = "cam/{canal}/{desde}"; c.Puerto = 8554;
            Assert.Equal("rtsp://ad%20min:p%40ss%3A1@10.0.0.9:8554/cam/12/20260304T050607Z", AgenteVideo.Direccion(c, 12, desde, hasta));

            // Un NVR que no contesta sale en la prueba con ✖.
            int cerrado = PuertoLibre();
            Assert.StartsWith("✖ El NVR 127.0.0.1:" + cerrado + " no dio video", AgenteVideo.Probar(new ConfigVideo { Nvr = "127.0.0.1", Puerto = cerrado }));

            // Con otra llave, el servidor no acepta al agente y el estado lo dice.
            int pServidor = PuertoLibre();
            using (Servidor(pServidor, "buena", Path.Combine(Carpeta, "recibidos")))
            {
                var agente = new AgenteVideo();
                agente.Recargar(new ConfigVideo { Servidor = "http://127.0.0.1:" + pServidor, Nombre = "Caja 1", Llave = "mala" });
                Assert.True(Esperar(() => agente.Estado.StartsWith("el servidor no aceptó la llave")), agente.Estado);
                Assert.Null(agente.UltimoContacto);
            }
        }
    }
}

/*
 * Tests receipt printing. escpos messages carry base64 bytes for a network printer and get an
 * escpos-hecho reply, with errors for bad data or a closed port. A destino in a message applies to
 * that job only. The printer dialog prints a test ticket and saves its choice. An HTML ticket is
 * printed with its base href into the stub's impresiones folder, while a foreign URL is refused.
 * The test ticket's layout follows the column count and the drawer option.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ValtaVo.Pruebas
{
    /// <summary>La impresora de tickets: el mensaje escpos, el diálogo «Impresora de tickets…» y el ticket de prueba.</summary>
    public class ImpresoraPruebas : Prueba
    {
        static string Base64(params byte[] b) => Convert.ToBase64String(b);

        [Fact]
        public void ElEscposLlegaALaImpresoraDeRed()
        {
            using (var impresora = new Impresora())
            using (var origen = new Origen())
            {
                // Saved before the window opens, so this printer is the saved destination the
                // window uses.
                new DestinoImpresora { Tipo = "red", Ip = "127.0.0.1", Puerto = impresora.Puerto }.Guardar();
                using (var caja = new Caja(origen.Direccion))
                {
                    caja.Decir("{\"tipo\":\"impresora?\"}");
                    // When a printer is saved, the reply's impresora is a dictionary with its
                    // tipo; otherwise it is null.
                    Assert.Equal("red", caja.Respuesta("impresora")["impresora"] is System.Collections.Generic.Dictionary<string, object> d ? d["tipo"] : null);
                    caja.Decir("{\"tipo\":\"escpos\",\"id\":7,\"datos\":\"" + Base64(0x1B, 0x40, 0x41, 0x0A) + "\"}");
                    var r = caja.Respuesta("escpos-hecho");
                    Assert.Equal(7, r["id"]);
                    Assert.Equal(true, r["ok"]);
                    // The printer receives exactly the decoded bytes, as one connection.
                    Assert.Equal(new byte[] { 0x1B, 0x40, 0x41, 0x0A }, impresora.Trabajo());
                }
            }
        }

        [Fact]
        public void ElEscposMalDichoOSinImpresoraContestaElErrorYElDestinoEsSoloDeUnTrabajo()
        {
            using (var impresora = new Impresora())
            using (var otra = new Impresora())
            using (var origen = new Origen())
            {
                // A free port where nothing listens, so connecting to it is refused.
                int cerrado = PuertoLibre();
                new DestinoImpresora { Tipo = "red", Ip = "127.0.0.1", Puerto = impresora.Puerto }.Guardar();
                using (var caja = new Caja(origen.Direccion))
                {
                    // Data that is not base64 gets ok false and an error, and the window keeps
                    // answering later messages.
                    caja.Decir("{\"tipo\":\"escpos\",\"id\":1,\"datos\":\"no es base64!\"}");
                    var r = caja.Respuesta("escpos-hecho");
                    Assert.Equal(false, r["ok"]);
                    Assert.NotNull(r["error"]);

                    caja.Decir("{\"tipo\":\"escpos\",\"id\":2,\"datos\":\"" + Base64(1) + "\",\"destino\":{\"tipo\":\"red\",\"ip\":\"127.0.0.1\",\"puerto\":" + cerrado + "}}");
                    r = caja.Respuesta("escpos-hecho");
                    Assert.Equal(false, r["ok"]);
                    Assert.Contains("No se pudo conectar con la impresora 127.0.0.1:" + cerrado, (string)r["error"]);

                    // El destino del mensaje vale para ese trabajo; el siguiente va a la guardada.
                    caja.Decir("{\"tipo\":\"escpos\",\"id\":3,\"datos\":\"" + Base64(3) + "\",\"destino\":{\"tipo\":\"red\",\"ip\":\"127.0.0.1\",\"puerto\":" + otra.Puerto + "}}");
                    Assert.Equal(true, caja.Respuesta("escpos-hecho")["ok"]);
                    Assert.Equal(new byte[] { 3 }, otra.Trabajo());
                    caja.Decir("{\"tipo\":\"escpos\",\"id\":4,\"datos\":\"" + Base64(4) + "\"}");
                    Assert.Equal(true, caja.Respuesta("escpos-hecho")["ok"]);
                    Assert.Equal(new byte[] { 4 }, impresora.Trabajo());
                    // Zero pending jobs shows that each job reached one printer only, and only
                    // once.
                    Assert.Equal(0, impresora.Pendientes + otra.Pendientes);
                }
            }
            // Sin impresora elegida, Mandar dice dónde se elige.
            var ex = Assert.Throws<InvalidOperationException>(() => new DestinoImpresora().Mandar(new byte[] { 1 }));
            Assert.Contains("Impresora de tickets", ex.Message);
        }

        [Fact]
        public void ElDialogoImprimeLaPruebaYGuardaLaImpresora()
        {
            using (var impresora = new Impresora())
            using (var origen = new Origen())
            using (var caja = new Caja(origen.Direccion))
            {
                caja.Decir("{\"tipo\":\"abrir-impresora\"}");
                var v = caja.Abierta<VentanaImpresora>();
                // Searches the dialog's controls and their direct children for a button with the
                // given text. First throws if none is found.
                Button Boton(string texto) => v.Controls.OfType<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.OfType<Control>()))
                    .OfType<Button>().First(b => b.Text == texto);
                // The dialog's private fields are set on the window thread, as a user would fill
                // them in, before the test print is requested.
                caja.En(() =>
                {
                    ((RadioButton)Prueba.Campo(v, "porRed")).Checked = true;
                    ((TextBox)Prueba.Campo(v, "ip")).Text = "127.0.0.1";
                    ((TextBox)Prueba.Campo(v, "puerto")).Text = impresora.Puerto.ToString();
                    Boton("Imprimir prueba").PerformClick();
                });
                // Only the length is compared, against the ticket built for a default
                // DestinoImpresora.
                Assert.Equal(DestinoImpresora.Prueba(new DestinoImpresora()).Length, impresora.Trabajo().Length);
                // Saving also tells the page the new printer with an impresora message.
                caja.En(() => Boton("Guardar").PerformClick());
                var d = (System.Collections.Generic.Dictionary<string, object>)caja.Respuesta("impresora")["impresora"];
                Assert.Equal("red", d["tipo"]);
                Assert.Equal(impresora.Puerto, DestinoImpresora.Leer().Puerto);

                // Abierto otra vez con la de red guardada, Guardar sin tocar nada la deja igual.
                caja.Decir("{\"tipo\":\"abrir-impresora\"}");
                // Abierta finds the newly opened dialog, because the earlier one closed when
                // Guardar was clicked.
                v = caja.Abierta<VentanaImpresora>();
                caja.En(() => Boton("Guardar").PerformClick());
                d = (System.Collections.Generic.Dictionary<string, object>)caja.Respuesta("impresora")["impresora"];
                Assert.Equal("red", d["tipo"]);
                Assert.Equal("red", DestinoImpresora.Leer().Tipo);
            }
        }

        [Fact]
        public void ElTicketHtmlSeImprimeEnSilencioConSuBaseYLoAjenoNo()
        {
            using (var origen = new Origen())
            using (var caja = new Caja(origen.Direccion))
            {
                // The engine stub writes each printed document into this folder.
                string impresiones = System.IO.Path.Combine(Carpeta, "webview", "impresiones");
                // Sent first, so the single file found below shows that the foreign URL printed
                // nothing.
                caja.Decir("{\"tipo\":\"imprimir\",\"url\":\"https://otra.example.mx/ticket\"}");
                caja.Decir("{\"tipo\":\"imprimir\",\"html\":\"<html><head><style>@page{size:58mm}</style></head><body>Total 10</body></html>\",\"base\":\"" + origen.Direccion + "/ventas\"}");
                Assert.True(Esperar(() => System.IO.Directory.Exists(impresiones) && System.IO.Directory.GetFiles(impresiones).Length > 0), Bitacora);
                // Single fails if more than one ticket was written.
                string ticket = System.IO.File.ReadAllText(System.IO.Directory.GetFiles(impresiones).Single());
                // The base tag is inserted at the start of head, so relative links in the ticket
                // resolve against the given page.
                Assert.Contains("<head><base href=\"" + origen.Direccion + "/ventas\">", ticket);
                Assert.Contains("Ticket impreso: Succeeded", Bitacora);
                Assert.DoesNotContain("otra.example.mx", Bitacora);
            }
        }

        [Fact]
        public void ElTicketDePruebaVaAlAnchoYAbreElCajonSoloSiSePide()
        {
            // Code page 1252 maps each byte to exactly one character, so the byte checks below can
            // be written as strings.
            string Texto(byte[] b) => System.Text.Encoding.GetEncoding(1252).GetString(b);
            byte[] angosto = DestinoImpresora.Prueba(new DestinoImpresora { Columnas = 32 });
            // With 32 columns, the separator is exactly 32 dashes long.
            Assert.Contains("\n" + new string('-', 32) + "\n", Texto(angosto));
            Assert.DoesNotContain(new string('-', 33), Texto(angosto));
            Assert.EndsWith("\x1D\x56\x42\0", Texto(angosto));
            byte[] conCajon = DestinoImpresora.Prueba(new DestinoImpresora { Columnas = 32, Cajon = true });
            // The drawer option adds bytes after the same ending that the ticket without the
            // drawer has.
            Assert.EndsWith("\x1D\x56\x42\0\x1B\x70\0\x19\xFA", Texto(conCajon));
        }
    }
}

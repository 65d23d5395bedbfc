using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ValtaVo
{
    /// <summary>Lo que la caja dice de la licencia, guardado en licencia.json.</summary>
    internal sealed class DatosLicencia
    {
        static string Archivo => System.IO.Path.Combine(Program.Carpeta, "licencia.json");

        public string Titular = "", Negocio = "", Texto = "", Detalle = "", Estado = "";
        public bool Hay => Titular.Length > 0;

        public static DatosLicencia Leer()
        {
            var d = new DatosLicencia();
            try
            {
                if (!System.IO.File.Exists(Archivo)) return d;
                var ser = new JavaScriptSerializer();
                var c = ser.Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(Archivo, System.Text.Encoding.UTF8));
                string S(string k) => c.TryGetValue(k, out var v) && v != null ? Convert.ToString(v) : "";
                d.Titular = S("titular"); d.Negocio = S("negocio"); d.Texto = S("texto");
                d.Detalle = S("detalle"); d.Estado = S("estado");
            }
            catch { }
            return d;
        }

        public static void Guardar(Dictionary<string, object> desdeLaCaja)
        {
            string S(string k) => desdeLaCaja.TryGetValue(k, out var v) && v != null ? Convert.ToString(v) : "";
            var lo = new Dictionary<string, object>
            {
                ["titular"] = S("titular"), ["negocio"] = S("negocio"), ["texto"] = S("texto"),
                ["detalle"] = S("detalle"), ["estado"] = S("estado"), ["guardado"] = DateTime.Now.ToString("s")
            };
            try { System.IO.File.WriteAllText(Archivo, new JavaScriptSerializer().Serialize(lo), System.Text.Encoding.UTF8); }
            catch { }
        }
    }
}

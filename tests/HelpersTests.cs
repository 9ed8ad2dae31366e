/*
 * Checks JsonHelper, MD5Helper and DateTimeHelper, mostly over one shared two-row DataTable. The
 * JSON tests pin down how column names map to template paths, which side wins in each merge
 * method, and how cell text holding JSON becomes nested tokens; the other tests fix the MD5 hex
 * format and the accepted ISO date forms.
 */
using Newtonsoft.Json.Linq;
using Quarinix.BOS.Infraestructure.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace Quarinix.BOS.Tests
{
    public class HelpersTests
    {
        /// <summary>
        /// Column names join nested template keys with an underscore, so direccion_ciudad feeds
        /// direccion.ciudad; otra_ciudad is reached only through an explicit map.
        /// </summary>
        private static DataTable Tabla()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("id", typeof(int));
            dt.Columns.Add("nombre", typeof(string));
            dt.Columns.Add("direccion_ciudad", typeof(string));
            dt.Columns.Add("otra_ciudad", typeof(string));
            dt.Rows.Add(1, "Ana", "Puebla", "Lima");
            dt.Rows.Add(2, "Luis", "Oaxaca", "Quito");
            return dt;
        }

        #region "JsonHelper"

        [Fact]
        public void DataTableToJson_un_objeto_por_renglon()
        {
            // Column names become flat keys here: direccion_ciudad stays one key and is not
            // nested.
            JArray json = JsonHelper.Instancia.DataTableToJson(Tabla());

            Assert.Equal(2, json.Count);
            Assert.Equal(2, (int)json[1]["id"]);
            Assert.Equal("Luis", (string)json[1]["nombre"]);
            Assert.Equal("Oaxaca", (string)json[1]["direccion_ciudad"]);
        }

        [Fact]
        public void DataRowToJson_texto_JSON_anidado_y_DBNull_como_null()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("objeto", typeof(string));
            dt.Columns.Add("arreglo", typeof(string));
            dt.Columns.Add("nada", typeof(int));
            dt.Rows.Add("{\"a\":1}", "[1,2]", DBNull.Value);

            // The second argument is the row index. String cells holding JSON text come back as
            // nested objects and arrays, and DBNull becomes a JSON null token, not a missing key.
            JObject json = JsonHelper.Instancia.DataRowToJson(dt, 0);

            Assert.Equal(1, (int)json["objeto"]["a"]);
            Assert.Equal(2, ((JArray)json["arreglo"]).Count);
            Assert.Equal(JTokenType.Null, json["nada"].Type);
        }

        [Fact]
        public void parseJArray_llena_la_plantilla_con_cada_renglon()
        {
            string plantilla = "{\"id\":0,\"nombre\":\"\",\"direccion\":{\"ciudad\":\"\"}}";

            // Each row fills a copy of the template, giving one object per row; leaves take the
            // matching column, so row 2's direccion.ciudad becomes Oaxaca.
            JArray json = JsonHelper.Instancia.parseJArray(plantilla, Tabla(), null);

            Assert.Equal(2, json.Count);
            Assert.Equal(1, (int)json[0]["id"]);
            Assert.Equal("Ana", (string)json[0]["nombre"]);
            Assert.Equal("Oaxaca", (string)json[1]["direccion"]["ciudad"]);
        }

        [Fact]
        public void plantilla_mapa_arreglos_y_hojas_sin_columna()
        {
            string plantilla = "{\"direccion\":{\"ciudad\":\"\"},\"etiquetas\":[\"nombre\"],\"fijo\":\"x\"}";
            Dictionary<string, string> mapa = new Dictionary<string, string> { { "direccion.ciudad", "otra_ciudad" } };
            DataRow dr = Tabla().Rows[0];

            // The map sends direccion.ciudad to otra_ciudad, giving Lima instead of Puebla; the
            // array element stays the literal text "nombre", and fijo, with no column, keeps x.
            JObject json = JsonHelper.Instancia.parseJObject(plantilla, dr, mapa);
            Assert.Equal("Lima", (string)json["direccion"]["ciudad"]);
            Assert.Equal("nombre", (string)json["etiquetas"][0]);
            Assert.Equal("x", (string)json["fijo"]);

            JObject destino = JObject.Parse("{\"nombre\":\"?\",\"direccion\":{\"ciudad\":\"?\"}}");
            // mergeOverwrite fills the given object in place and returns it; without a map
            // direccion.ciudad falls back to direccion_ciudad.
            Assert.Same(destino, JsonHelper.Instancia.mergeOverwrite(destino, dr, null));
            Assert.Equal("Ana", (string)destino["nombre"]);
            Assert.Equal("Puebla", (string)destino["direccion"]["ciudad"]);
        }

        [Fact]
        public void mergeUnion_une_dos_documentos()
        {
            JObject destino = JObject.Parse("{\"a\":1,\"b\":{\"c\":2,\"d\":3}}");
            JObject origen = JObject.Parse("{\"a\":10,\"b\":{\"c\":20},\"e\":5}");

            // Origen wins on conflicts (a becomes 10), nested objects merge key by key so b.d
            // keeps 3, and keys only in origen, like e, are added.
            JObject json = JsonHelper.Instancia.mergeUnion(destino, origen, null);

            Assert.Equal(10, (int)json["a"]);
            Assert.Equal(20, (int)json["b"]["c"]);
            Assert.Equal(3, (int)json["b"]["d"]);
            Assert.Equal(5, (int)json["e"]);

            // Through the map, origen's name value lands under nombre and name itself is not
            // copied, while unmapped activo is added; the compact string also fixes key order.
            JObject mapeado = JsonHelper.Instancia.mergeUnion(JObject.Parse("{\"nombre\":\"?\"}"),
                JObject.Parse("{\"name\":\"Ana\",\"activo\":true}"), new Dictionary<string, string> { { "nombre", "name" } });
            Assert.Equal("{\"nombre\":\"Ana\",\"activo\":true}", mapeado.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void mergeOverwrite_solo_cambia_claves_existentes_y_mergeAdd_nunca_las_sobrescribe()
        {
            JObject origen = JObject.Parse("{\"a\":10,\"n\":1,\"z\":2}");

            // Only keys already in destino are written: b takes origen's a through the map and z
            // is not added.
            JObject sobrescrito = JsonHelper.Instancia.mergeOverwrite(JObject.Parse("{\"b\":0}"), origen,
                new Dictionary<string, string> { { "b", "a" } });
            Assert.Equal(10, (int)sobrescrito["b"]);
            Assert.Null(sobrescrito["z"]);

            // mergeAdd keeps every existing key, even one holding null, and adds only missing keys
            // such as z.
            JObject agregado = JsonHelper.Instancia.mergeAdd(JObject.Parse("{\"a\":1,\"n\":null}"), origen, null);
            Assert.Equal(1, (int)agregado["a"]);
            Assert.Equal(JTokenType.Null, agregado["n"].Type);
            Assert.Equal(2, (int)agregado["z"]);
        }

        #endregion

        #region "MD5Helper"

        [Fact]
        public void MD5_genera_y_valida_un_hash()
        {
            string hash = MD5Helper.generarMd5Hash("abc");

            // The digest is lowercase hex; validation also accepts it in uppercase and rejects a
            // different input.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", hash);
            Assert.True(MD5Helper.validarMd5Hash("abc", hash));
            Assert.True(MD5Helper.validarMd5Hash("abc", hash.ToUpperInvariant()));
            Assert.False(MD5Helper.validarMd5Hash("abd", hash));
        }

        #endregion

        #region "DateTimeHelper"

        [Fact]
        public void toDateISO_fecha_hora_basica_y_extendida()
        {
            DateTime esperada = new DateTime(2026, 12, 13);

            // The expected value has no time of day, so the time in both the basic and extended
            // forms is dropped.
            Assert.Equal(esperada, DateTimeHelper.Instancia.toDateISO("20261213T101500"));
            Assert.Equal(esperada, DateTimeHelper.Instancia.toDateISO("2026-12-13T10:15:00"));
        }

        [Fact]
        public void toDateISO_solo_fecha()
        {
            DateTime esperada = new DateTime(2026, 12, 13);

            Assert.Equal(esperada, DateTimeHelper.Instancia.toDateISO("20261213"));
            Assert.Equal(esperada, DateTimeHelper.Instancia.toDateISO("2026-12-13"));
        }

        #endregion
    }
}

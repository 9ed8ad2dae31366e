using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Quarinix.BOS.Infraestructure.Helpers
{
    /// <summary>
    /// Clase que provee instrucciones de uso general para el manejo de objetos JSON.
    /// </summary>
    public class JsonHelper
    {
        #region "Instancia"

        /// <summary>
        /// Atributo privado que almacena una referencia a la instancia del helper.
        /// </summary>
        private static JsonHelper m_Instancia = null;

        /// <summary>
        /// Constructor privado para la clase como un "single pattern".
        /// </summary>
        private JsonHelper()
        {
        }

        /// <summary>
        /// Metodo privado para instancia la clase como un "single pattern".
        /// </summary>
        public static JsonHelper Instancia
        {
            get
            {
                if (m_Instancia == null)
                {
                    m_Instancia = new JsonHelper();
                }
                return m_Instancia;
            }
        }
        #endregion

        /// <summary>
        /// Función que genera un objeto JSON (de la clase JObject) a partir de un row determinado de la DataTable.
        /// </summary>
        /// <param name="dtTable">
        /// DataTable clásica de .NET.
        /// </param>
        /// <param name="iIndex">
        /// Número entero que corresponde al índice del row actual a procesar.
        /// </param>
        /// <returns>
        /// JObject de la clase Newtonsoft.Json.
        /// </returns>
        public JObject DataRowToJson(DataTable dtTable, int iIndex)
        {
            // Builds one property per column, named after the column, in column order.
            JObject json;
            DataRow row = dtTable.Rows[iIndex];
            json = new JObject();
            for (int i = 0; i < dtTable.Columns.Count; i++)
            {
                if (row[i] != null)
                {
                    // Any value whose text starts with "{" and ends with "}" is parsed as a nested
                    // object, whatever the column type. Text in that shape that is not valid JSON
                    // throws.
                    if (row[i].ToString().StartsWith("{") && row[i].ToString().EndsWith("}"))
                    {
                        json.Add(dtTable.Columns[i].ColumnName, JObject.Parse(row[i].ToString()));
                    }
                    else if (row[i].ToString().StartsWith("[") && row[i].ToString().EndsWith("]"))
                    {
                        json.Add(dtTable.Columns[i].ColumnName, JArray.Parse(row[i].ToString()));
                    }
                    else
                    {
                        json.Add(dtTable.Columns[i].ColumnName, JToken.FromObject(row[i]));
                    }
                }
                else
                {
                    json.Add(dtTable.Columns[i].ColumnName, JToken.FromObject(row[i]));
                }
            }
            return json;
        }

        /// <summary>
        /// Función que genera un arreglo JSON (de la clase JArray) a partir de un DataTable .NET
        /// </summary>
        /// <param name="dtTable">
        /// DataTable clásica de .NET.
        /// </param>
        /// <returns>
        /// JArray de la clase Newtonsoft.Json.
        /// </returns>
        public JArray DataTableToJson(DataTable dtTable)
        {
            // One object per row in row order. An empty table gives an empty array.
            JArray json = new JArray();
            for (int i = 0; i < dtTable.Rows.Count; i++)
            {
                json.Add(DataRowToJson(dtTable, i));
            }
            return json;
        }

        /// <summary>
        /// Función que genera un arreglo JSON (de la clase JArray) a partir de un DataTable .NET y 
        /// una plantilla JSON basada en un string y un diccionario para mapear valores provenientes
        /// del DataTable, con los nombres de campos del documento JSON original.
        /// </summary>
        /// <param name="JsonDef">
        /// Plantilla del documento JSON en un string.
        /// </param>
        /// <param name="dt">
        /// DataTable clásica de ADO.NET
        /// </param>
        /// <param name="JsonMap">
        /// Diccionario tipo HashTable de ADO.NET.
        /// </param>
        /// <returns>
        /// JArray de la clase Newtonsoft.Json.
        /// </returns>
        public JArray parseJArray(string JsonDef, DataTable dt, Dictionary<String, String> JsonMap)
        {
            // Each row gets its own copy of the template, so the objects in the array never share
            // tokens.
            JArray output = new JArray();

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                output.Add(parseJObject(JsonDef, dt.Rows[i], JsonMap));
            }

            return output;
        }

        /// <summary>
        /// Función que genera un objeto JSON (de la clase JObject) a partir de una template
        /// descrita en un string y un diccionario para mapear los nombres de campos de la DataTable .NET 
        /// con los nombres de campos del objeto destino del JSON.
        /// </summary>
        /// <param name="JsonDef">
        /// Plantilla del documento JSON en un string.
        /// </param>
        /// <param name="dr">
        /// DataRow de la clase System.Data.
        /// </param>
        /// <param name="JsonMap">
        /// Diccionario tipo HashTable de ADO.NET.
        /// </param>
        /// <returns>
        /// JObject de la clase Newtonsoft.Json.
        /// </returns>
        public JObject parseJObject(string JsonDef, DataRow dr, Dictionary<String, String> JsonMap)
        {
            // Parsed on every call, so filling one result never touches another. An invalid
            // template throws.
            JObject output = JObject.Parse(JsonDef);

            // With no row the template comes back unfilled.
            if (dr != null)
            {
                populateJObject(output, dr, string.Empty, JsonMap);
            }


            return output;
        }

        /// <summary>
        /// Procedimiento que, dado un objeto JSON (de la clase JObject), una variable auxiliar de control de path,
        /// una DataRow .NET y un HashTable de .NET, transfiere a una en tipo DataRow y el Diccionario especificado
        /// como parámetro del evento, el estado de la variable dr en el objeto DataRow. La pertinencia de cada valor 
        /// en la clase DataRow dentro del objeto JObject, se modela mediante el uso del diccionario que mapea con el
        /// nombre de cada campo en el objeto DataRow y el nombre del campo especificado en la plantilla JSON.
        /// </summary>
        /// <param name="jsonObj">
        /// Objeto tipo JObject de la clase Newtonsoft.Json
        /// </param>
        /// <param name="dr">
        /// DataRow de la clase System.Data.
        /// </param>
        /// <param name="Path">
        /// Nombre del campo a procesar.
        /// </param>
        /// <param name="JsonMap">
        /// Diccionario tipo HashTable de la clase ADO.NET.
        /// </param>
        public void populateJObject(JObject jsonObj, DataRow dr, string Path, Dictionary<String, String> JsonMap)
        {
            // Walks the template, not the row. Only template properties can be filled, and columns
            // with no matching property are ignored.
            string value = string.Empty;
            string key;
            JToken jsonToken;

            foreach (KeyValuePair<string, JToken> sub_property in jsonObj)
            {
                key = sub_property.Key;
                jsonToken = sub_property.Value;



                // Arrays in the template are left exactly as written.
                if (jsonToken.Type == JTokenType.Array)
                {
                    // Se omite el parseo de arreglos.
                }
                else if (jsonToken.Type == JTokenType.Object)
                {
                 
                    #region "JObject JToken Handling"
                    // The path grows with a trailing dot, so a nested leaf "city" under "address"
                    // is looked up as "address.city".
                    populateJObject((JObject)jsonObj[key], dr, Path + key + ".", JsonMap);
                    #endregion
                }
                else
                {
                    
                    #region "Any Other Type JToken Handling"
                    // Obtiene el nombre del nodo con el valor asociado colocado al posible parent actual.
                    value = Path + key;

                    //... reemplaza los puntos (.) por guiones bajos (_)
  
                    value = value.Replace(".", "_");


                    // Map keys use the dotted path, as in "address.city". A map entry replaces the
                    // default column name "address_city" entirely.
                    if (JsonMap != null && JsonMap.ContainsKey(Path + key))
                    {
                        value = JsonMap[Path + key];
                    }


                    // When no column matches, the template value stays as it was.
                    if (
                        dr.Table.Columns.Contains(value)
                       )
                    {

                        jsonObj[key] = JToken.FromObject(dr[value]);

                    }

                    #endregion
                    
                }
            }
        }

        /// <summary>
        /// Procedimiento que, dado un objeto JSON (de la clase JObject) de destino de cambio, un objeto
        /// JSON de origen y una variable auxiliar de control de path, copia en el objeto destino los valores
        /// del objeto origen. La pertinencia de cada valor del origen dentro del destino se modela mediante
        /// el uso del diccionario que mapea el path de cada campo del destino con el nombre del campo en el origen.
        /// </summary>
        /// <param name="jsonDest">
        /// Primer parámetro de la función merge (Left)
        /// </param>
        /// <param name="jsonSource">
        /// Segundo parámetro de la función merge (Right)
        /// </param>
        /// <param name="Path"></param>
        /// <param name="JsonMap"></param>
        public void populateJObject(JObject jsonDest, JObject jsonSource, string Path, Dictionary<String, String> JsonMap)
        {
            

            // Only properties already in the destination are updated. Keys found only in the
            // source are never added here.
            string value = string.Empty;
            string key;
            JToken jsonToken;

            foreach (KeyValuePair<string, JToken> sub_property in jsonDest)
            {
                key = sub_property.Key;
                jsonToken = sub_property.Value;



                if (jsonToken.Type == JTokenType.Object)
                {

                    #region "JObject JToken Handling"
                    // Recurses only when the source has an object under the same key. The map is
                    // not applied to object keys, only to leaves.
                    if (jsonSource[key] is JObject)
                    {
                        populateJObject((JObject)jsonDest[key], (JObject)jsonSource[key], Path + key + ".", JsonMap);
                    }
                    #endregion
                }
                else
                {

                    #region "Any Other Type JToken Handling"
                    // Obtiene el nombre del nodo con el valor asociado colocado al posible parent actual.
                    value = key;



                    // The map is keyed by the destination's dotted path. Its value is a key at the
                    // current level of the source, not a path.
                    if (JsonMap != null && JsonMap.ContainsKey(Path + key))
                    {
                        value = JsonMap[Path + key];
                    }


                    // Arrays in the destination count as leaves here and are replaced whole.
                    // Leaves with no source value keep their current value.
                    if (jsonSource[value] != null)
                    {

                        // A clone, so later edits to either document do not show up in the other.
                        jsonDest[key] = jsonSource[value].DeepClone();

                    }

                    #endregion

                }
            }

        }


        /// <summary>
        /// Changes jsonDest in place and returns the same instance. A null row leaves it untouched.
        /// </summary>
        public JObject mergeOverwrite(JObject jsonDest, DataRow drSource, Dictionary<string, string> JsonMap)
        {


            if (drSource != null)
            {
                populateJObject(jsonDest, drSource, string.Empty, JsonMap);
            }

            return jsonDest;

        }

        /// <summary>
        /// Changes jsonDest in place and returns it. A null source leaves it untouched.
        /// </summary>
        public JObject mergeOverwrite(JObject jsonDest, JObject jsonSource, Dictionary<string, string> JsonMap)
        {


            if (jsonSource != null)
            {
                populateJObject(jsonDest, jsonSource, string.Empty, JsonMap);
            }

            return jsonDest;
        }


        /// <summary>
        /// Top level only. The map here goes from source key to destination key, the reverse of
        /// populateJObject. Existing keys are never overwritten, including ones holding a JSON
        /// null, since those are not a C# null.
        /// </summary>
        public JObject mergeAdd(JObject jsonDest, JObject jsonSource, Dictionary<string, string> JsonMap)
        {
            if (jsonSource != null)
            {
                string key;
                JToken jsonToken;

                string destKey;

                foreach (KeyValuePair<string, JToken> sub_property in jsonSource)
                {

                    key = sub_property.Key;
                    jsonToken = sub_property.Value;


                    destKey = key;

                    if (JsonMap != null && JsonMap.ContainsKey(key))
                    {
                        destKey = JsonMap[key];
                    }


                    if (jsonDest[destKey] == null)
                    {
                        jsonDest[destKey] = jsonToken.DeepClone();
                    }

                }
            }

            return jsonDest;

        }

        public JObject mergeUnion(JObject jsonDest, JObject jsonSource, Dictionary<string, string> JsonMap)
        {
            // First the keys the destination already has take the source values. Then the source
            // keys it lacks are added. The result is the destination's keys plus the source's,
            // with source values winning on shared keys. The map goes from destination path to
            // source key; mergeAdd reads it the other way round and on the top level only.
            jsonDest = mergeOverwrite(jsonDest, jsonSource, JsonMap);
            jsonDest = mergeAdd(jsonDest, jsonSource, JsonMap?.Where(p => !p.Key.Contains("."))
                .GroupBy(p => p.Value).ToDictionary(g => g.Key, g => g.First().Key));

            return jsonDest;
        }



    }
}

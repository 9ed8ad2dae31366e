using Newtonsoft.Json.Linq;
using Quarinix.BOS.Client.APIClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quarinix.BOS.Examples
{
    /// <summary>
    /// Ejemplo del cliente: llama un web service del servidor BOS con APIClientBOS e imprime lo que responde.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Uso: APIClientExample.exe &lt;[http://]host:puerto&gt; &lt;llave de solicitud&gt; &lt;GET|POST|PUT|DELETE&gt; &lt;ruta&gt;
        /// [cuerpo JSON para POST y PUT | nombre=valor ... para GET y DELETE].
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Uso: APIClientExample.exe <[http://]host:puerto> <llave de solicitud> <GET|POST|PUT|DELETE> <ruta> [JSON | nombre=valor ...]");
                return 2;
            }

            APIClientBOS cliente = new APIClientBOS(args[1], args[0]);
            string ruta = args[3];
            Dictionary<string, string> parametros = args.Skip(4).Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty);
            try
            {
                JToken respuesta;
                switch (args[2].ToUpperInvariant())
                {
                    case "GET": respuesta = cliente.ExecuteGET(ruta, parametros); break;
                    case "DELETE": respuesta = cliente.ExecuteDELETE(ruta, parametros); break;
                    case "POST": respuesta = cliente.ExecutePOST(ruta, JToken.Parse(args[4])); break;
                    case "PUT": respuesta = cliente.ExecutePUT(ruta, JToken.Parse(args[4])); break;
                    default: Console.Error.WriteLine("Verbo desconocido: " + args[2]); return 2;
                }
                Console.WriteLine(respuesta);
                return 0;
            }
            catch (ApplicationException ex)
            {
                Console.Error.WriteLine(ex.Message);
                if (ex.InnerException != null)
                    Console.Error.WriteLine(ex.InnerException.Message);
                return 1;
            }
        }
    }
}

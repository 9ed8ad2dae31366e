// Stand-in del servidor de web services BOS: no es el servidor real. Reproduce lo que APIClientBOS
// pide y lee (token de autorización y colecciones JSON en memoria) para correr y probar el cliente.
using Newtonsoft.Json.Linq;
using Quarinix.BOS.Infraestructure.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Quarinix.BOS.Stubs
{
    /// <summary>
    /// Servidor HTTP en 127.0.0.1 que atiende /API/WebServices/ como lo espera APIClientBOS.
    /// </summary>
    public class BOSServer
    {
        #region "Programa"

        /// <summary>
        /// Uso: BOSServer.exe &lt;puerto&gt; &lt;llave de solicitud&gt; [vigencia del token en segundos].
        /// Atiende hasta que se termina su proceso.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Uso: BOSServer.exe <puerto> <llave de solicitud> [vigencia del token en segundos]");
                Environment.Exit(2);
            }
            BOSServer servidor = new BOSServer(int.Parse(args[0]), args[1], args.Length > 2 ? int.Parse(args[2]) : VigenciaPorOmision);
            servidor.Iniciar();
            Console.WriteLine("BOS stand-in escuchando en " + servidor.URL);
            Thread.Sleep(Timeout.Infinite);
        }
        #endregion

        private const string RutaBase = "/API/WebServices/";
        private const string RutaToken = "Seguridad/AutorizacionToken.aspx";
        private const int VigenciaPorOmision = 1200;

        private readonly HttpListener m_Listener = new HttpListener();
        private readonly string m_SolicitudKey;
        private readonly int m_VigenciaSegundos;
        private readonly Dictionary<string, DateTime> m_Tokens = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, List<JObject>> m_Colecciones = new Dictionary<string, List<JObject>>();
        private int m_UltimoId = 0;

        /// <summary>
        /// Constructor del stand-in.
        /// </summary>
        /// <param name="puerto">Puerto de 127.0.0.1 donde escucha.</param>
        /// <param name="solicitudKey">Llave de solicitud con la que se validan los tokens pedidos.</param>
        /// <param name="vigenciaSegundos">Vigencia de cada token emitido, 20 minutos por omisión.</param>
        public BOSServer(int puerto, string solicitudKey, int vigenciaSegundos = VigenciaPorOmision)
        {
            m_SolicitudKey = solicitudKey;
            m_VigenciaSegundos = vigenciaSegundos;
            URL = "http://127.0.0.1:" + puerto + RutaBase;
            m_Listener.Prefixes.Add(URL);
        }

        /// <summary>
        /// URL base de los web services que atiende.
        /// </summary>
        public string URL { get; }

        /// <summary>
        /// Empieza a escuchar y atiende los pedidos, uno a la vez, en un hilo de fondo.
        /// </summary>
        public void Iniciar()
        {
            m_Listener.Start();
            new Thread(() =>
            {
                while (m_Listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = m_Listener.GetContext(); }
                    catch (Exception) { return; }
                    // Un cliente que se desconecta antes de la respuesta no detiene al servidor.
                    try { Atender(context); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Deja de escuchar.
        /// </summary>
        public void Detener()
        {
            m_Listener.Close();
        }

        private void Atender(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string ruta = request.Url.AbsolutePath.Substring(RutaBase.Length);
            int status = 200;
            string respuesta;
            try
            {
                if (ruta == RutaToken)
                {
                    respuesta = EmitirToken(request.QueryString["SolicitudToken"]);
                }
                else
                {
                    DateTime vigencia;
                    string token = request.QueryString["AutToken"];
                    if (token == null || !m_Tokens.TryGetValue(token, out vigencia) || vigencia <= DateTime.Now)
                        throw new ErrorHttp(401, "Token invalido o vencido");
                    respuesta = Ejecutar(ruta, request).ToString();
                }
            }
            catch (Exception ex)
            {
                status = ex is ErrorHttp ? ((ErrorHttp)ex).Status : 500;
                respuesta = ex.Message;
            }

            context.Response.StatusCode = status;
            if (status != 200)
                context.Response.StatusDescription = respuesta;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            byte[] datos = Encoding.UTF8.GetBytes(respuesta);
            context.Response.ContentLength64 = datos.Length;
            context.Response.OutputStream.Write(datos, 0, datos.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Valida la solicitud de token (6 dígitos + fecha 'yyyyMMddHHmm' + MD5 de dígitos, fecha y llave)
        /// y emite un token nuevo.
        /// </summary>
        private string EmitirToken(string solicitud)
        {
            DateTime fecha;
            if (solicitud == null || solicitud.Length != 50
                || !MD5Helper.validarMd5Hash(solicitud.Substring(0, 18) + m_SolicitudKey, solicitud.Substring(18)))
                throw new ErrorHttp(401, "Solicitud de token invalida");
            if (!DateTime.TryParseExact(solicitud.Substring(6, 12), "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha)
                || Math.Abs((DateTime.Now - fecha).TotalMinutes) > 5)
                throw new ErrorHttp(401, "Fecha de la solicitud de token fuera de tiempo");

            string token = Guid.NewGuid().ToString("N");
            DateTime vigencia = DateTime.Now.AddSeconds(m_VigenciaSegundos);
            m_Tokens[token] = vigencia;
            return new JObject { { "autToken", token }, { "FechaValidez", vigencia.ToString("s") } }.ToString();
        }

        /// <summary>
        /// Atiende un verbo sobre la colección en memoria de la ruta dada.
        /// </summary>
        private JToken Ejecutar(string ruta, HttpListenerRequest request)
        {
            List<JObject> coleccion;
            if (!m_Colecciones.TryGetValue(ruta, out coleccion))
                m_Colecciones[ruta] = coleccion = new List<JObject>();

            switch (request.HttpMethod)
            {
                case "GET":
                    IEnumerable<string> filtros = request.QueryString.AllKeys.Where(k => k != "AutToken");
                    return new JArray(coleccion.Where(r => filtros.All(k => r[k] != null && r[k].ToString() == request.QueryString[k])));
                case "POST":
                    JObject nuevo = LeerObjeto(request);
                    nuevo["id"] = ++m_UltimoId;
                    coleccion.Add(nuevo);
                    return nuevo;
                case "PUT":
                    JObject cambios = LeerObjeto(request);
                    return JsonHelper.Instancia.mergeUnion(Buscar(coleccion, (string)cambios["id"]), cambios, null);
                case "DELETE":
                    JObject borrado = Buscar(coleccion, request.QueryString["id"]);
                    coleccion.Remove(borrado);
                    return borrado;
                default:
                    throw new ErrorHttp(405, "Verbo no soportado");
            }
        }

        private static JObject LeerObjeto(HttpListenerRequest request)
        {
            try { return JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()); }
            catch (Exception) { throw new ErrorHttp(400, "El cuerpo no es un objeto JSON"); }
        }

        /// <summary>
        /// Error que se responde con su código de status HTTP y su mensaje.
        /// </summary>
        private class ErrorHttp : Exception
        {
            public readonly int Status;

            public ErrorHttp(int status, string mensaje) : base(mensaje)
            {
                Status = status;
            }
        }

        private static JObject Buscar(List<JObject> coleccion, string id)
        {
            JObject registro = coleccion.FirstOrDefault(r => (string)r["id"] == id);
            if (registro == null)
                throw new ErrorHttp(404, "No existe el registro con id " + id);
            return registro;
        }
    }
}

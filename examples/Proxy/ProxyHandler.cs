using Quarinix.BOS.Infraestructure.Helpers;
using System;
using System.Net;
using System.Web;

namespace Quarinix.BOS.Examples
{
    /// <summary>
    /// Ejemplo de RequestHelper: reenvía cada request recibido a la URL base de destino más la misma ruta
    /// y query, y devuelve al cliente el status, el tipo de contenido y el cuerpo de la respuesta.
    /// </summary>
    public class ProxyHandler : IHttpHandler
    {
        /// <summary>
        /// URL base de destino, de la variable de ambiente PROXY_DESTINO que pone el comando de arranque.
        /// </summary>
        private static readonly string m_Destino = Environment.GetEnvironmentVariable("PROXY_DESTINO").TrimEnd('/');

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpWebRequest destino = (HttpWebRequest)WebRequest.Create(m_Destino + context.Request.RawUrl);
            RequestHelper.CopyRequest(context.Request, destino);

            HttpWebResponse respuesta;
            try
            {
                respuesta = (HttpWebResponse)destino.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Un status de error del destino también se devuelve tal cual.
                respuesta = (HttpWebResponse)ex.Response;
            }

            using (respuesta)
            {
                RequestHelper.CopyResponse(respuesta, context.Response);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Web;
using System.IO;
namespace Quarinix.BOS.Infraestructure.Helpers
{
    public class RequestHelper
    {
        /// <summary>
        /// Clase constructura para métodos de manejo de manejo de flujos sobre conexiones peticiones/respuestas.
        /// </summary>
        public RequestHelper()
        {

        }

        /// <summary>
        /// Procedimiento static que copia un HttpRequest recibido sobre un HttpWebRequest de destino
        /// (método, headers válidos, tipos aceptados, referer, user agent y contenido).
        /// </summary>
        /// <param name="source">
        /// Tipo HttpRequest de Microsoft: contiene la descripción del request a procesar.
        /// </param>
        /// <param name="destination">
        /// Tipo HttpWebRequest: destino a donde será procesado el request.
        /// </param>
        public static void CopyRequest(HttpRequest source, HttpWebRequest destination)
        {
            // Copies method, headers, Accept, Content-Type, Referer, User-Agent and body, in that
            // order. The body must come last, because headers cannot be changed once the request
            // stream is opened.
            destination.Method = source.HttpMethod;

            //Copia los headers enviados en el HttpRequest al destino
            foreach (string key in source.Headers.AllKeys)
                switch (key)
                {
                    // These headers are managed by HttpWebRequest itself. Setting them through the
                    // Headers collection throws ArgumentException.
                    case "Connection":
                    case "Content-Length":
                    case "Date":
                    case "Expect":
                    case "Host":
                    case "If-Modified-Since":
                    case "Range":
                    case "Transfer-Encoding":
                    case "Proxy-Connection":
                        continue;

                    // These also throw when set through Headers. They are copied below through
                    // their own properties.
                    case "Accept":
                    case "Content-Type":
                    case "Referer":
                    case "User-Agent":
                        continue;

                    default:
                        destination.Headers[key] = source.Headers[key];
                        break;
                }

            // The accepted types are sent again as one comma-separated list. With none, the
            // destination keeps its default.
            if (source.AcceptTypes != null && source.AcceptTypes.Any())
                destination.Accept = String.Join(",", source.AcceptTypes);

            destination.ContentType = source.ContentType;

            //Copia el referer si existe
            if (source.UrlReferrer != null)
                destination.Referer = source.UrlReferrer.AbsoluteUri;

            //Copia el UserAgent del cliente
            destination.UserAgent = source.UserAgent;

            //Checa el verbo HTTP que se utiliza (GET, POST, PUT o DELETE)
            if (source.HttpMethod != "GET" && source.HttpMethod != "HEAD" && source.ContentLength > 0)
            {
                //Copia el contenido del request original del cliente hacia el destino
                Stream RequestStream = destination.GetRequestStream();
                try
                {
                    // The input stream may already have been read earlier in the pipeline. Rewinding
                    // ensures the whole body is forwarded.
                    source.InputStream.Position = 0;
                    source.InputStream.CopyTo(RequestStream);
                }
                finally
                {
                    //Cierra la entrada de stream en el destino, también si la copia falla.
                    RequestStream.Close();
                }
            }


        }

        /// <summary>
        /// Función servidora para reflejar un response del servidor destino sin importar el verbo HTTP local. También obtiene status y tipo de contenido.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        public static void CopyResponse(HttpWebResponse source, HttpResponse destination)
        {
            // The status enum is turned into its numeric code, so a 404 from the target server is
            // returned as 404.
            destination.StatusCode = Convert.ToInt32(source.StatusCode);
            destination.StatusDescription = source.StatusDescription;
            destination.ContentType = source.ContentType;

            // Disposing the stream when the copy ends releases the connection to the target
            // server.
            using (Stream responseStream = source.GetResponseStream())
            {
                responseStream.CopyTo(destination.OutputStream);
                // Sends the status, headers and body copied so far to the client. After this the
                // status and headers can no longer be changed.
                destination.Flush();
            }
        }

    }
}

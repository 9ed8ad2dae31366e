/*
 * Runs the examples/Proxy handler through its startup script and checks that a request passes
 * through it to an HttpListener on loopback and the response comes back unchanged. The constructor
 * starts the destination and its responder thread, launches the proxy and waits until it answers;
 * Dispose stops the proxy before closing the destination. The responder keeps the last request and
 * body it saw for the tests to inspect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Quarinix.BOS.Tests
{
    /// <summary>
    /// RequestHelper a través del ejemplo examples/Proxy en su host (nginx y fastcgi-mono-server4),
    /// delante de un HttpListener de destino en 127.0.0.1.
    /// </summary>
    public class RequestHelperTests : IDisposable
    {
        private readonly HttpListener m_Destino = new HttpListener();
        private readonly Process m_Proxy;
        private readonly string m_URLProxy;
        /// <summary>
        /// Written by the responder thread; readiness probes to /listo also set them, but those
        /// finish before a test sends its own request.
        /// </summary>
        private HttpListenerRequest m_Recibido;
        private string m_CuerpoRecibido;

        public RequestHelperTests()
        {
            int puertoDestino = APIClientBOSTests.PuertoLibre();
            m_Destino.Prefixes.Add("http://127.0.0.1:" + puertoDestino + "/");
            m_Destino.Start();
            new Thread(Responder) { IsBackground = true }.Start();

            int puerto = APIClientBOSTests.PuertoLibre();
            m_URLProxy = "http://127.0.0.1:" + puerto;
            // The script path is resolved from the test binaries' directory; the script gets the
            // proxy port and the destination base URL.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../examples/Proxy/start.sh");
            m_Proxy = Process.Start(new ProcessStartInfo("bash", script + " " + puerto + " http://127.0.0.1:" + puertoDestino) { UseShellExecute = false });
            // Polls every 500 ms and fails the constructor after 120 tries, about a minute, if the
            // proxy never becomes ready.
            for (int i = 0; !Listo(); i++)
            {
                Assert.True(i < 120, "el proxy no arrancó");
                Thread.Sleep(500);
            }
        }

        public void Dispose()
        {
            // kill sends SIGTERM to the script's process; the proxy then gets up to ten seconds to
            // exit before the destination is closed.
            Process.Start("kill", "-TERM " + m_Proxy.Id).WaitForExit();
            m_Proxy.WaitForExit(10000);
            // Closing the listener makes GetContext throw, which ends the Responder loop.
            m_Destino.Close();
        }

        /// <summary>
        /// Destino: guarda el request recibido y responde 404 en /error, si no 201 con texto CSV.
        /// </summary>
        private void Responder()
        {
            while (m_Destino.IsListening)
            {
                HttpListenerContext context;
                try { context = m_Destino.GetContext(); }
                catch (Exception) { return; }
                m_CuerpoRecibido = new StreamReader(context.Request.InputStream).ReadToEnd();
                m_Recibido = context.Request;
                // Every path but /error, the /listo probe included, gets 201, which Listo counts
                // as ready.
                bool error = context.Request.Url.AbsolutePath == "/error";
                context.Response.StatusCode = error ? 404 : 201;
                context.Response.ContentType = "text/csv";
                byte[] datos = Encoding.UTF8.GetBytes(error ? "no existe" : "a,b");
                context.Response.OutputStream.Write(datos, 0, datos.Length);
                context.Response.Close();
            }
        }

        private HttpWebResponse Enviar(string verbo, string ruta, string cuerpo)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_URLProxy + ruta);
            request.Method = verbo;
            // Referer and UserAgent go through properties on HttpWebRequest; together with the
            // custom header they let the test check header copying.
            request.Headers["X-Prueba"] = "valor";
            request.Referer = "http://127.0.0.1/origen";
            request.UserAgent = "agente-de-prueba";
            if (cuerpo != null)
            {
                request.ContentType = "application/json";
                byte[] datos = Encoding.UTF8.GetBytes(cuerpo);
                using (Stream s = request.GetRequestStream()) s.Write(datos, 0, datos.Length);
            }
            // Error statuses come back as a response instead of an exception; only failures with
            // no response, such as a refused connection, still throw.
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { return (HttpWebResponse)ex.Response; }
        }

        /// <summary>
        /// Listo cuando nginx contesta y fastcgi-mono-server4 ya atiende (nginx da 502 mientras no).
        /// </summary>
        private bool Listo()
        {
            try
            {
                // A WebException here means nothing is listening yet, which also counts as not
                // ready.
                using (HttpWebResponse respuesta = Enviar("GET", "/listo", null))
                    return respuesta.StatusCode != HttpStatusCode.BadGateway;
            }
            catch (WebException) { return false; }
        }

        private static string Leer(HttpWebResponse respuesta)
        {
            using (respuesta) return new StreamReader(respuesta.GetResponseStream()).ReadToEnd();
        }

        [Fact]
        public void POST_llega_al_destino_y_su_respuesta_vuelve()
        {
            HttpWebResponse respuesta = Enviar("POST", "/API/Clientes?x=1", "{\"nombre\":\"Ana\"}");

            Assert.Equal(HttpStatusCode.Created, respuesta.StatusCode);
            // StartsWith leaves room for parameters such as a charset after the media type.
            Assert.StartsWith("text/csv", respuesta.ContentType);
            Assert.Equal("a,b", Leer(respuesta));
            Assert.Equal("POST", m_Recibido.HttpMethod);
            // RawUrl includes the query, so path and query must reach the destination unchanged.
            Assert.Equal("/API/Clientes?x=1", m_Recibido.RawUrl);
            Assert.Equal("valor", m_Recibido.Headers["X-Prueba"]);
            Assert.Equal("application/json", m_Recibido.ContentType);
            Assert.Equal("http://127.0.0.1/origen", m_Recibido.UrlReferrer.AbsoluteUri);
            Assert.Equal("agente-de-prueba", m_Recibido.UserAgent);
            Assert.Equal("{\"nombre\":\"Ana\"}", m_CuerpoRecibido);
        }

        [Fact]
        public void status_de_error_del_destino_vuelve_tal_cual()
        {
            HttpWebResponse respuesta = Enviar("GET", "/error", null);

            Assert.Equal(HttpStatusCode.NotFound, respuesta.StatusCode);
            Assert.Equal("no existe", Leer(respuesta));
        }
    }
}

/*
 * Wraps calls to a JSON web service under "/API/WebServices/", adding an authorization token to
 * each one. The public ExecuteGET, ExecutePOST, ExecutePUT and ExecuteDELETE methods build a
 * request and pass it to Execute. Execute first calls autorizacionToken when no token is cached or
 * the cached one has expired, then sends the request and parses the reply. The cached token and
 * its expiry are shared by all calls on one instance. Authentication failures throw
 * ApplicationException tagged EA1 or EA2, and request failures throw ApplicationException tagged
 * EP1 or EP2.
 */
using Quarinix.BOS.Infraestructure.Helpers;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Quarinix.BOS.Client.APIClient
{
    public class APIClientBOS
    {
        private string m_SolicitudKey = null;
        private string m_URL = null;
        private string m_AutorizacionToken = null;
        /// <summary>
        /// Holds the expiry read from the security endpoint. Before the first authentication it
        /// keeps its default value, but Execute also checks for a null token, so that state still
        /// triggers authentication.
        /// </summary>
        private DateTime m_FechaValidez;

        private RestClient restClient = null;

        /// <summary>
        /// Relative resources such as "Seguridad/AutorizacionToken.aspx" resolve under the base
        /// address built here: host, then "/API/WebServices/".
        /// </summary>
        public APIClientBOS(string solicitudKey, string URL)
        {
            m_SolicitudKey = solicitudKey;
            m_URL = URL;
            // Sin esquema en la URL se usa HTTPS; un esquema explícito (http:// para un servidor local) se respeta.
            restClient = new RestClient((m_URL.Contains("://") ? m_URL : "https://" + m_URL) + "/API/WebServices/");
        }

        /// <summary>
        /// Gets a new token and expiry and stores them in the fields. It throws instead of leaving
        /// a partial result.
        /// </summary>
        private void autorizacionToken()
        {
            string token = string.Empty;

            //Paso 1) Generar numero aleatorio de 6 digitos
            using (RandomNumberGenerator rand = new RNGCryptoServiceProvider())
            {
                byte[] data = new byte[4];
                // Each pass draws four random bytes, reads them as an unsigned 32-bit value and
                // keeps the last decimal digit (a value of 1234567 gives 7), so the token is
                // always six digits.
                for (int i = 0; i < 6; i++)
                {
                    rand.GetBytes(data);
                    token += (BitConverter.ToUInt32(data, 0) % 10).ToString();
                }
            }

            //Paso 2) concatenar los 6 dígitos + fecha en formato 'yyyyMMddHHmm' + hashKey
            string fechaHoraMinuto = DateTime.Now.ToString("yyyyMMddHHmm");
            // This is six digits, then twelve characters of local time, then the key. Only its
            // hash goes on the wire, so the key itself is never sent.
            string palabraTemporal = token + fechaHoraMinuto + m_SolicitudKey;

            //Paso 3) generación MD5 de la palabraTemporal
            string hash = MD5Helper.generarMd5Hash(palabraTemporal);

            //Paso 4) concatenar los 6 dígitos + fecha en formato 'yyyyMMddHHmm' + md5_hash
            string token_generado = token + fechaHoraMinuto + hash;

            RestRequest request = new RestRequest("Seguridad/AutorizacionToken.aspx", Method.GET);
            request.AddParameter("SolicitudToken", token_generado, ParameterType.QueryString);

            IRestResponse restResponse = restClient.Execute(request);

            if (restResponse.ErrorException != null)
            {
                throw new ApplicationException("Error al autenticar (EA1)", restResponse.ErrorException);
            }

            // Any status outside 200–299 fails here, including redirects such as 302.
            if (Convert.ToInt32(restResponse.StatusCode) >= 300 || Convert.ToInt32(restResponse.StatusCode) < 200)
            {
                throw new ApplicationException("Error al autenticar (EA1): " + restResponse.StatusDescription + " - " + restResponse.ResponseUri.ToString());
            }

            // The "no autToken" exception thrown inside this block is caught below, so the caller
            // sees it wrapped as EA2. Unparseable content is reported the same way.
            try
            {
                JObject resContent = JObject.Parse(restResponse.Content);

                if (resContent["autToken"] != null)
                {
                    m_AutorizacionToken = resContent["autToken"].ToString();
                    m_FechaValidez = resContent["FechaValidez"].Value<DateTime>();
                }
                else
                {
                    throw new ApplicationException("La respuesta no trae autToken");
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error al autenticar (EA2)", ex);
            }
        }

        private JToken Execute(RestRequest request)
        {
            // Refreshes lazily on the first call and once the expiry reaches local DateTime.Now.
            if(m_AutorizacionToken == null || m_FechaValidez <= DateTime.Now)
                autorizacionToken();

            // This is added after any refresh, so the request carries the current token.
            request.AddParameter("AutToken", m_AutorizacionToken, ParameterType.QueryString);

            IRestResponse restResponse = restClient.Execute(request);

            if (restResponse.ErrorException != null)
            {
                throw new ApplicationException("Error al ejecutar el pedido (EP1)", restResponse.ErrorException);
            }

            if (Convert.ToInt32(restResponse.StatusCode) >= 300 || Convert.ToInt32(restResponse.StatusCode) < 200)
            {
                throw new ApplicationException("Error al ejecutar el pedido (EP1): " + restResponse.StatusDescription + " - " + restResponse.ResponseUri.ToString());
            }

            try
            {
                // JToken.Parse accepts an object, an array or a scalar. Content that is not JSON
                // ends up as EP2.
                return JToken.Parse(restResponse.Content);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error al ejecutar el pedido (EP2)", ex);
            }
        }

        /// <summary>
        /// With null parametros, the request carries only the AutToken query parameter that Execute
        /// adds.
        /// </summary>
        public JToken ExecuteGET(string path, Dictionary<string, string> parametros)
        {
            RestRequest request = new RestRequest();
            request.Resource = path;
            request.Method = Method.GET;

            if (parametros != null)
            {
                foreach (var parametro in parametros)
                {
                    request.AddQueryParameter(parametro.Key, parametro.Value);
                }
            }

            return Execute(request);
        }
        public JToken ExecutePOST(string path, JToken data)
        {
            RestRequest request = new RestRequest();
            request.Resource = path;
            request.Method = Method.POST;

            if (data != null)
            {
                // A null data sends the POST without a body.
                request.AddParameter("Application/Json", data, ParameterType.RequestBody);
            }

            return Execute(request);
        }
        public JToken ExecutePUT(string path, JToken data)
        {
            RestRequest request = new RestRequest();
            request.Resource = path;
            request.Method = Method.PUT;

            if (data != null)
            {
                // Builds the body the same way as ExecutePOST.
                request.AddParameter("Application/Json", data, ParameterType.RequestBody);
            }

            return Execute(request);
        }
        /// <summary>
        /// Builds query parameters the same way as ExecuteGET.
        /// </summary>
        public JToken ExecuteDELETE(string path, Dictionary<string, string> parametros)
        {
            RestRequest request = new RestRequest();
            request.Resource = path;
            request.Method = Method.DELETE;

            if (parametros != null)
            {
                foreach (var parametro in parametros)
                {
                    request.AddQueryParameter(parametro.Key, parametro.Value);
                }
            }

            return Execute(request);
        }
    }
}

/*
 * Runs APIClientBOS against a BOSServer on a free loopback port. Each test starts its own server,
 * so ids and tokens start fresh, and stops it in a finally block. The tests cover a POST, GET, PUT
 * and DELETE round trip, the error codes the client puts in its message for a bad key or unknown
 * id, token renewal after expiry, and TLS for a host given without a scheme.
 */
using Newtonsoft.Json.Linq;
using Quarinix.BOS.Client.APIClient;
using Quarinix.BOS.Stubs;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Quarinix.BOS.Tests
{
    public class APIClientBOSTests
    {
        private const string Llave = "llave-de-prueba";

        /// <summary>
        /// Binding to port 0 lets the OS choose a free loopback port; the listener is stopped at
        /// once so the caller can bind that number itself.
        /// </summary>
        internal static int PuertoLibre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        private static void ConServidor(int vigenciaSegundos, Action<string> prueba)
        {
            int puerto = PuertoLibre();
            BOSServer servidor = new BOSServer(puerto, Llave, vigenciaSegundos);
            servidor.Iniciar();
            try { prueba("http://127.0.0.1:" + puerto); }
            finally { servidor.Detener(); }
        }

        [Fact]
        public void POST_GET_PUT_DELETE_sobre_una_coleccion()
        {
            ConServidor(1200, host =>
            {
                APIClientBOS cliente = new APIClientBOS(Llave, host);
                JToken ana = cliente.ExecutePOST("Clientes", JObject.Parse("{\"nombre\":\"Ana\",\"ciudad\":\"Puebla\"}"));
                cliente.ExecutePOST("Clientes", JObject.Parse("{\"nombre\":\"Luis\",\"ciudad\":\"Oaxaca\"}"));
                // The server numbers records from 1 in each server instance, so Ana's id is "1";
                // it is read as a string because the server's lookup compares ids as strings.
                string id = (string)ana["id"];

                // Every query key except the token must equal the record's field as text, so
                // ciudad=Puebla matches only Ana.
                JArray encontrados = (JArray)cliente.ExecuteGET("Clientes", new Dictionary<string, string> { { "ciudad", "Puebla" } });
                Assert.Single(encontrados);
                Assert.Equal("Ana", (string)encontrados[0]["nombre"]);

                // The id is spliced in as a JSON number; the server merges these fields into the
                // stored record, so nombre survives and ciudad changes.
                JToken cambiado = cliente.ExecutePUT("Clientes", JObject.Parse("{\"id\":" + id + ",\"ciudad\":\"Lima\"}"));
                Assert.Equal("Lima", (string)cambiado["ciudad"]);
                Assert.Equal("Ana", (string)cambiado["nombre"]);

                Assert.Equal("Ana", (string)cliente.ExecuteDELETE("Clientes", new Dictionary<string, string> { { "id", id } })["nombre"]);
                Assert.Single((JArray)cliente.ExecuteGET("Clientes", null));
            });
        }

        [Fact]
        public void llave_equivocada_da_EA1()
        {
            ConServidor(1200, host =>
            {
                // With another key the MD5 in the token request does not match, so the server
                // answers 401 before any service call.
                ApplicationException ex = Assert.Throws<ApplicationException>(() => new APIClientBOS("otra", host).ExecuteGET("Clientes", null));
                Assert.Contains("EA1", ex.Message);
            });
        }

        [Fact]
        public void token_vencido_se_renueva()
        {
            // A one-second validity plus a sleep of over two seconds expires the first token; the
            // GET can only pass if the client obtains a new one, since the server rejects expired
            // tokens with 401.
            ConServidor(1, host =>
            {
                APIClientBOS cliente = new APIClientBOS(Llave, host);
                cliente.ExecutePOST("Clientes", JObject.Parse("{\"nombre\":\"Ana\"}"));
                Thread.Sleep(2100);
                Assert.Single((JArray)cliente.ExecuteGET("Clientes", null));
            });
        }

        [Fact]
        public void sin_esquema_el_token_se_pide_por_HTTPS()
        {
            TcpListener servidor = new TcpListener(IPAddress.Loopback, 0);
            servidor.Start();
            Task llamada = Task.Run(() => new APIClientBOS(Llave, "127.0.0.1:" + ((IPEndPoint)servidor.LocalEndpoint).Port).ExecuteGET("Clientes", null));
            using (TcpClient conexion = servidor.AcceptTcpClient())
            {
                // 0x16: registro de handshake de TLS, no el texto "GET" de HTTP.
                Assert.Equal(0x16, conexion.GetStream().ReadByte());
            }
            servidor.Stop();
            // The listener never completes a handshake and is stopped, so the call fails;
            // Task.Wait wraps that failure in an AggregateException.
            Assert.Contains("EA1", Assert.Throws<AggregateException>(() => llamada.Wait()).InnerException.Message);
        }

        [Fact]
        public void id_desconocido_da_EP1()
        {
            ConServidor(1200, host =>
            {
                ApplicationException ex = Assert.Throws<ApplicationException>(() =>
                    new APIClientBOS(Llave, host).ExecuteDELETE("Clientes", new Dictionary<string, string> { { "id", "99" } }));
                Assert.Contains("EP1", ex.Message);
            });
        }
    }
}

using System;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using A3Bridge;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace A3Bridge.Tests
{
    /// <summary>
    /// The REST service as Program starts it, on a free port of this machine, with the settings
    /// under HKEY_CURRENT_USER. The SQL Server stand-in must be running (tests/run starts it).
    /// </summary>
    public static class Servicio
    {
        public static readonly string Cabecera = "\"bridge_header\": {\"key\": \"k\", \"company\": \"DEMO\", \"version_minima_bridge\": \"2.0\", \"version_minima_a3\": \"11.0.0.0\"}";
        public static readonly string CabeceraGet = "bridge_header[key]=k&bridge_header[company]=DEMO&bridge_header[version_minima_bridge]=2.0&bridge_header[version_minima_a3]=11.0.0.0";
        private static readonly HttpClient cliente = new HttpClient();
        private static NancyHost host;
        private static int puerto;

        static Servicio()
        {
            ICSSingleton.Instance.Parametros.setUsarCurrentUser(true);
            ICSSingleton.Instance.Parametros.UserA3ERP = "pruebas";
        }

        public static int PuertoLibre()
        {
            TcpListener escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            int libre = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            return libre;
        }

        public static string Url
        {
            get
            {
                if (host == null)
                {
                    puerto = PuertoLibre();
                    host = new NancyHost(new HostConfiguration(), new Uri("http://localhost:" + puerto));
                    host.Start();
                }
                return "http://localhost:" + puerto + "/A3ERP";
            }
        }

        public static HttpResponseMessage Pide(HttpMethod metodo, string ruta, string cuerpo = null)
        {
            HttpRequestMessage peticion = new HttpRequestMessage(metodo, Url + ruta);
            if (cuerpo != null)
            {
                peticion.Content = new StringContent(cuerpo, Encoding.UTF8, "application/json");
            }
            return cliente.SendAsync(peticion).Result;
        }

        public static string Texto(HttpMethod metodo, string ruta, string cuerpo = null)
        {
            return Pide(metodo, ruta, cuerpo).Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// A GET with the bridge_header in the query string; the answer as JSON.
        /// </summary>
        public static JObject Get(string ruta, string consulta = "", string cabecera = null)
        {
            return JObject.Parse(Texto(HttpMethod.Get, ruta + "?" + (cabecera ?? CabeceraGet) + consulta));
        }

        /// <summary>
        /// A call with the bridge_header and the fields in the JSON body; the answer as JSON.
        /// </summary>
        public static JObject Envia(HttpMethod metodo, string ruta, string campos = "", string empresa = "DEMO")
        {
            return JObject.Parse(Texto(metodo, ruta, "{" + Cabecera.Replace("DEMO", empresa) + (campos == "" ? "" : ", " + campos) + "}"));
        }

        /// <summary>
        /// The rows that ElementosResultado carries as JSON text in returnValue.
        /// </summary>
        public static JArray Filas(JObject respuesta)
        {
            Assert.True((bool)respuesta["ok"], (string)respuesta["error_message"]);
            return JArray.Parse((string)respuesta["returnValue"]);
        }

        /// <summary>
        /// Reads DEMO's database straight from the SQL Server stand-in; the values are @p0, @p1…
        /// </summary>
        public static DataTable Consulta(string sql, params object[] valores)
        {
            string servidor = Environment.GetEnvironmentVariable("A3ERP_SERVIDOR_SQL") ?? "localhost,1433";
            DataTable tabla = new DataTable();
            using (SqlConnection conexion = new SqlConnection("Data Source=" + servidor + ";Initial Catalog=DEMO;User ID=pruebas"))
            using (SqlDataAdapter adaptador = new SqlDataAdapter(sql, conexion))
            {
                for (int i = 0; i < valores.Length; i++)
                {
                    adaptador.SelectCommand.Parameters.AddWithValue("@p" + i, valores[i]);
                }
                adaptador.Fill(tabla);
            }
            return tabla;
        }
    }
}

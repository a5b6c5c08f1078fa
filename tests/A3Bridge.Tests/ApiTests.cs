/*
 * Exercises the bridge's HTTP API through Servicio. The tests cover the generic routes, the
 * rejection of a request whose bridge_header is missing, lacks company or asks for versions newer
 * than the bridge or a3ERP offer, and the switch to another company for a single call. The Get
 * tests put the header in the query string as bridge_header[...] pairs, while the POST tests send
 * it in the JSON body.
 */
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace A3Bridge.Tests
{
    public class ApiTests
    {
        [Fact]
        public void RutasGenericas()
        {
            // /version answers with the bare text 2.5, not a JSON object, once the header is
            // valid; an unknown route gives 404 rather than a JSON error.
            Assert.Equal("2.5", Servicio.Texto(HttpMethod.Get, "/version?" + Servicio.CabeceraGet));
            Assert.Equal(HttpStatusCode.NotFound, Servicio.Pide(HttpMethod.Get, "/noexiste?" + Servicio.CabeceraGet).StatusCode);
            Assert.True((bool)Servicio.Get("/init")["ok"]);
        }

        [Fact]
        public void PostSinBridgeHeaderSeRechaza()
        {
            // The body carries a record field but no bridge_header at all, so the bridge answers
            // with ok false and this exact message instead of an HTTP error.
            JObject respuesta = JObject.Parse(Servicio.Texto(HttpMethod.Post, "/cliente", "{\"CODCLI\": \"\"}"));
            Assert.False((bool)respuesta["ok"]);
            Assert.Equal("No se ha recibido el atributo obligatorio bridge_header", (string)respuesta["error_message"]);
        }

        [Fact]
        public void CabeceraIncompletaOVersionesSuperioresSeRechazan()
        {
            JObject sinEmpresa = JObject.Parse(Servicio.Texto(HttpMethod.Post, "/cliente",
                "{\"bridge_header\": {\"key\": \"k\", \"version_minima_bridge\": \"2.0\", \"version_minima_a3\": \"11.0.0.0\"}}"));
            Assert.False((bool)sinEmpresa["ok"]);
            Assert.Equal("El atributo bridge_header no continene company", (string)sinEmpresa["error_message"]);

            // The request asks for connector 2.6 while the bridge reports 2.5, so it is refused
            // with the connector message. The next call asks for 2.5, which passes that check, so
            // only the a3ERP check can fail there.
            JObject bridgeNuevo = Servicio.Get("/version", "", "bridge_header[key]=k&bridge_header[company]=DEMO&bridge_header[version_minima_bridge]=2.6&bridge_header[version_minima_a3]=11.0.0.0");
            Assert.False((bool)bridgeNuevo["ok"]);
            Assert.Contains("Es necesario actualizar el conector", (string)bridgeNuevo["error_message"]);

            JObject a3Nuevo = Servicio.Get("/version", "", "bridge_header[key]=k&bridge_header[company]=DEMO&bridge_header[version_minima_bridge]=2.5&bridge_header[version_minima_a3]=12.1.4.0");
            Assert.False((bool)a3Nuevo["ok"]);
            Assert.Contains("Es necesario actualizar A3ERP", (string)a3Nuevo["error_message"]);

            Assert.Equal("2.5", Servicio.Texto(HttpMethod.Get, "/version?" + Servicio.CabeceraGet.Replace("11.0.0.0", "12.1.3.0")));
        }

        [Fact]
        public void UnaLlamadaDeOtraEmpresaCambiaDeEmpresa()
        {
            // The last argument sends the call under company PRUEBAS. The code is left empty and
            // the new warehouse's code is then read from returnValue.
            JObject alta = Servicio.Envia(HttpMethod.Post, "/almacen", "\"CODALM\": \"\", \"DESCALM\": \"Solo en PRUEBAS\"", "PRUEBAS");
            Assert.True((bool)alta["ok"], (string)alta["error_message"]);
            string codigo = (string)alta["returnValue"];

            string cabeceraPruebas = Servicio.CabeceraGet.Replace("company]=DEMO", "company]=PRUEBAS");
            Assert.Equal("Solo en PRUEBAS", (string)Servicio.Filas(Servicio.Get("/almacen/" + codigo, "", cabeceraPruebas))[0]["DESCALM"]);
            // The where clause decodes to DESCALM='Solo en PRUEBAS'. Finding no row without the
            // PRUEBAS header shows the record was written only to that company's database.
            JArray enDemo = Servicio.Filas(Servicio.Get("/almacen/all", "&where=DESCALM%3D%27Solo%20en%20PRUEBAS%27"));
            Assert.Empty(enDemo);
        }
    }
}

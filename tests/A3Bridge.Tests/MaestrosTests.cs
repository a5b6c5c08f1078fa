/*
 * Exercises the bridge's master-data endpoints: customers, suppliers, articles, warehouses,
 * families, discounts, alternative codes, countries and units of measure. A POST with an empty key
 * creates a record and returns its key in returnValue. A POST with an existing key updates that
 * record. Reads go through Servicio.Get and Filas, which parse the rows carried as JSON text in
 * returnValue. Some tests also check the refusals and error messages for unknown codes, unknown
 * fields and deletions that are not allowed.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace A3Bridge.Tests
{
    public class MaestrosTests
    {
        [Fact]
        public void ClienteNuevoSeLeeConSuCuenta()
        {
            // The empty CODCLI asks for a new code. The returned account is 430 followed by the
            // code zero-padded to seven digits; for example, code 12 gives 4300000012.
            JObject alta = Servicio.Envia(HttpMethod.Post, "/cliente", "\"CODCLI\": \"\", \"NOMCLI\": \"Cliente de pruebas\", \"NIFCLI\": \"B12345678\"");
            Assert.True((bool)alta["ok"], (string)alta["error_message"]);
            string codigo = (string)alta["returnValue"];
            Assert.Equal("430" + codigo.PadLeft(7, '0'), (string)alta["cuenta"]);

            // Reading the customer back shows that the account is stored on the record, not only
            // echoed in the reply.
            JObject cliente = (JObject)Servicio.Filas(Servicio.Get("/cliente/" + codigo))[0];
            Assert.Equal("Cliente de pruebas", (string)cliente["NOMCLI"]);
            Assert.Equal((string)alta["cuenta"], (string)cliente["CUENTA"]);

            // Posting again with the same code renames that customer instead of creating another
            // one.
            JObject cambio = Servicio.Envia(HttpMethod.Post, "/cliente", "\"CODCLI\": \"" + codigo + "\", \"NOMCLI\": \"Cliente renombrado\"");
            Assert.True((bool)cambio["ok"], (string)cambio["error_message"]);
            Assert.Equal("Cliente renombrado", (string)Servicio.Filas(Servicio.Get("/cliente/" + codigo))[0]["NOMCLI"]);

            // An empty ID creates the discount, and returnValue is its new id; reading it back
            // shows it is tied to this customer.
            string descuento = (string)Servicio.Envia(HttpMethod.Post, "/DescuentoCli", "\"ID\": \"\", \"CODART\": \"1\", \"CODCLI\": \"" + codigo + "\", \"DESC1\": \"5\"")["returnValue"];
            Assert.Equal(codigo, (string)Servicio.Filas(Servicio.Get("/DescuentoCli/" + descuento))[0]["CODCLI"]);
        }

        [Fact]
        public void CodigoInexistenteOCampoDesconocidoSeRechazan()
        {
            // A non-empty code that does not exist is refused rather than created under that code.
            JObject inexistente = Servicio.Envia(HttpMethod.Post, "/proveedor", "\"CODPRO\": \"999999\", \"NOMPRO\": \"x\"");
            Assert.False((bool)inexistente["ok"]);
            Assert.Equal("No se encuentra el maestro PROVEED con código de a3ERP 999999", (string)inexistente["error_message"]);

            // A field name the warehouse table lacks makes the call fail, and the message names
            // that field.
            JObject desconocido = Servicio.Envia(HttpMethod.Post, "/almacen", "\"CODALM\": \"\", \"NOEXISTE\": \"x\"");
            Assert.False((bool)desconocido["ok"]);
            Assert.Contains("NOEXISTE", (string)desconocido["error_message"]);
        }

        [Fact]
        public void ArticuloSeDaDeBajaYSeReactiva()
        {
            // Deleting an article only marks OBSOLETO as T, and a PUT on the same code sets it
            // back to F; the record stays readable the whole time.
            string codigo = (string)Servicio.Envia(HttpMethod.Post, "/articulo", "\"CODART\": \"\", \"DESCART\": \"Tornillo\"")["returnValue"];

            Assert.True((bool)Servicio.Envia(HttpMethod.Delete, "/articulo/" + codigo)["ok"]);
            Assert.Equal("T", (string)Servicio.Filas(Servicio.Get("/articulo/" + codigo))[0]["OBSOLETO"]);

            Assert.True((bool)Servicio.Envia(HttpMethod.Put, "/articulo/" + codigo)["ok"]);
            Assert.Equal("F", (string)Servicio.Filas(Servicio.Get("/articulo/" + codigo))[0]["OBSOLETO"]);

            // Warehouses cannot be deleted through the bridge.
            JObject almacen = Servicio.Envia(HttpMethod.Delete, "/almacen/1");
            Assert.False((bool)almacen["ok"]);
            Assert.Equal("El almacén debe ser eliminado en A3", (string)almacen["error_message"]);
        }

        [Fact]
        public void FamiliaDevuelveSuIdYSeActualizaPorFicheroYCodigo()
        {
            // Families are matched by FICHERO and CODFAM together, so the second POST with the
            // same pair updates the row and returns the same id.
            string campos = "\"FICHERO\": \"Estadis\", \"CODFAM\": \"FAMT\", \"DESCFAM\": ";
            JObject alta = Servicio.Envia(HttpMethod.Post, "/familia", campos + "\"Primera\"");
            Assert.True((bool)alta["ok"], (string)alta["error_message"]);

            JObject cambio = Servicio.Envia(HttpMethod.Post, "/familia", campos + "\"Segunda\"");
            Assert.Equal((string)alta["returnValue"], (string)cambio["returnValue"]);
            Assert.Equal("Segunda", (string)Servicio.Filas(Servicio.Get("/familia/" + (string)alta["returnValue"]))[0]["DESCFAM"]);
            // The where clause is escaped into the query string. The same filter finds the family
            // exactly once under /familia/all and not at all under /tipoCliente/all.
            Assert.Single(Servicio.Filas(Servicio.Get("/familia/all", "&where=" + System.Uri.EscapeDataString("CODFAM = 'FAMT'"))));
            Assert.Empty(Servicio.Filas(Servicio.Get("/tipoCliente/all", "&where=" + System.Uri.EscapeDataString("CODFAM = 'FAMT'"))));
        }

        [Fact]
        public void CodigosCompartidosPaisesYUnidadesDeMedida()
        {
            // The alternative code is its own key and comes back as returnValue. Posting it again
            // with article 2 moves it to that article instead of failing.
            Assert.Equal("EAN-PRUEBA", (string)Servicio.Envia(HttpMethod.Post, "/ean", "\"CODALT\": \"EAN-PRUEBA\", \"CODART\": \"1\"")["returnValue"]);
            Assert.True((bool)Servicio.Envia(HttpMethod.Post, "/ean", "\"CODALT\": \"EAN-PRUEBA\", \"CODART\": \"2\"")["ok"]);
            Assert.Equal("2", (string)Servicio.Filas(Servicio.Get("/ean/EAN-PRUEBA"))[0]["CODART"]);

            // A new country with an empty code is expected to receive code 2.
            Assert.Equal("2", (string)Servicio.Envia(HttpMethod.Post, "/pais", "\"CODPAIS\": \"\", \"CODISO3166A2\": \"FR\"")["returnValue"]);

            // A unit of measure is created with an empty ID and then updated by that ID; reading
            // it back shows the new description.
            JObject unidad = Servicio.Envia(HttpMethod.Post, "/unidadMedida", "\"ID\": \"\", \"ABREVIATURA\": \"KGT\", \"DESCRIPCION\": \"Kilo\"");
            Assert.True((bool)unidad["ok"], (string)unidad["error_message"]);
            string id = (string)unidad["returnValue"];
            Servicio.Envia(HttpMethod.Post, "/unidadMedida", "\"ID\": \"" + id + "\", \"ABREVIATURA\": \"KGT\", \"DESCRIPCION\": \"Kilogramo\"");
            Assert.Equal("Kilogramo", (string)Servicio.Filas(Servicio.Get("/unidadMedida/" + id))[0]["DESCRIPCION"]);
        }
    }
}

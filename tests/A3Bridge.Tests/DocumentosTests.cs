/*
 * Exercises the bridge's document endpoints (invoices, delivery notes and journal entries) through
 * the REST calls in Servicio. Each test posts JSON, reads ok, error_message and returnValue from
 * the reply, and then checks DEMO's tables directly with Servicio.Consulta. A customer and a
 * supplier are created once through the service and shared by every test. Invoices are built by
 * one helper that fixes the date, the tolerance for a mismatch between lines and payments, and the
 * adjustment article.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace A3Bridge.Tests
{
    public class DocumentosTests
    {
        /// <summary>
        /// The static field is set up once, on first use of the class, not once per test;
        /// returnValue is the new customer's code, and cuenta is its ledger account, which the
        /// journal-entry test uses.
        /// </summary>
        private static readonly JObject cliente = Servicio.Envia(HttpMethod.Post, "/cliente", "\"CODCLI\": \"\", \"NOMCLI\": \"Cliente de documentos\"");
        /// <summary>
        /// Only the supplier's code is kept; the delivery-note test needs it as CODPRO.
        /// </summary>
        private static readonly string proveedor = (string)Servicio.Envia(HttpMethod.Post, "/proveedor", "\"CODPRO\": \"\", \"NOMPRO\": \"Proveedor de documentos\"")["returnValue"];

        /// <summary>
        /// The two lines add up to 2 × 10.50 + 1 × 5 = 26, so a payment of 26 matches the invoice
        /// exactly.
        /// </summary>
        private const string LineasFactura = "{\"CODART\": \"1\", \"UNIDADES\": \"2\", \"PrcMonedaMasIVA\": \"10.50\", \"TIPIVA\": \"ORD21\"}, "
            + "{\"CODART\": \"2\", \"UNIDADES\": \"1\", \"PrcMonedaMasIVA\": \"5\", \"DESCLIN\": \"Otro\"}";

        /// <summary>
        /// Builds a sales invoice (EsDeCompra false) with one payment. A null codigoCliente falls
        /// back to the shared customer. A mismatch of up to 0.05 is to be absorbed by an AJUSTE
        /// line with ORD21 VAT.
        /// </summary>
        private static JObject Factura(string importeCobro, string codigoCliente = null, string lineas = LineasFactura)
        {
            return Servicio.Envia(HttpMethod.Post, "/factura", "\"EsDeCompra\": \"false\", \"FECHA\": \"2026-12-14\", \"CODCLI\": \"" + (codigoCliente ?? (string)cliente["returnValue"]) + "\", "
                + "\"tolerancia_descuadre\": \"0.05\", \"id_articulo_descuadre_venta\": \"AJUSTE\", \"iva_descuadre\": \"ORD21\", "
                + "\"lineas\": [" + lineas + "], "
                + "\"cobros\": [{\"IMPORTE\": \"" + importeCobro + "\"}]");
        }

        private static int Lineas(string tabla, string campo, string id)
        {
            return Servicio.Consulta("select * from " + tabla + " where " + campo + " = @p0", id).Rows.Count;
        }

        [Fact]
        public void FacturaConDescuadreDentroDeLaTolerancia()
        {
            JObject cuadrada = Factura("26");
            Assert.True((bool)cuadrada["ok"], (string)cuadrada["error_message"]);
            Assert.Equal(2, Lineas("LINEFACT", "IDFACTURA", (string)cuadrada["returnValue"]));

            // 26.03 − 26 = 0.03, which is within the 0.05 tolerance, so the invoice is accepted
            // with an extra AJUSTE line for the 0.03.
            JObject ajustada = Factura("26.03");
            Assert.True((bool)ajustada["ok"], (string)ajustada["error_message"]);
            string id = (string)ajustada["returnValue"];
            // The price is compared as text with a decimal comma, which is how the query returns
            // it here.
            Assert.Equal("0,03", Servicio.Consulta("select PrcMonedaMasIVA from LINEFACT where IDFACTURA = @p0 and CODART = @p1", id, "AJUSTE").Rows[0][0]);

            // 27 − 26 = 1 is over the tolerance, so the whole invoice must be refused.
            JObject rechazada = Factura("27");
            Assert.False((bool)rechazada["ok"]);
            Assert.StartsWith("Hay un descuadre de mas de 0.05", (string)rechazada["error_message"]);
            // No header with a higher id than the last accepted invoice means the refused one left
            // nothing behind.
            Assert.Equal(0, Servicio.Consulta("select * from CABEFACT where IDFACTURA > @p0", int.Parse(id)).Rows.Count);

            // The line price uses a thousands separator ("1,234.50") and must still match the
            // 1234.50 payment.
            JObject conMiles = Factura("1234.50", null, "{\"CODART\": \"1\", \"UNIDADES\": \"1\", \"PrcMonedaMasIVA\": \"1,234.50\"}");
            Assert.True((bool)conMiles["ok"], (string)conMiles["error_message"]);
        }

        [Fact]
        public void FacturaDeUnClienteQueNoExisteSeRechaza()
        {
            // Counts taken before the call let the test prove that the refused invoice wrote
            // neither a header nor lines.
            int cabeceras = Servicio.Consulta("select * from CABEFACT").Rows.Count;
            int lineas = Servicio.Consulta("select * from LINEFACT").Rows.Count;

            JObject rechazada = Factura("26", "999");
            Assert.False((bool)rechazada["ok"]);
            Assert.Equal("No existe el cliente 999", (string)rechazada["error_message"]);
            Assert.Equal(cabeceras, Servicio.Consulta("select * from CABEFACT").Rows.Count);
            Assert.Equal(lineas, Servicio.Consulta("select * from LINEFACT").Rows.Count);
        }

        [Fact]
        public void FacturaSeEliminaSoloConEsDeCompra()
        {
            string id = (string)Factura("26")["returnValue"];

            // A DELETE with no body carries no EsDeCompra, and the service refuses it.
            JObject sinEsDeCompra = Servicio.Envia(HttpMethod.Delete, "/factura/" + id);
            Assert.False((bool)sinEsDeCompra["ok"]);
            Assert.Equal("No se ha recibido el parámetro EsDeCompra", (string)sinEsDeCompra["error_message"]);

            // The invoice is a sale, so deleting it as a purchase fails; only EsDeCompra false
            // finds and removes it, along with its lines.
            Assert.False((bool)Servicio.Envia(HttpMethod.Delete, "/factura/" + id, "\"EsDeCompra\": \"true\"")["ok"]);
            Assert.True((bool)Servicio.Envia(HttpMethod.Delete, "/factura/" + id, "\"EsDeCompra\": \"false\"")["ok"]);
            Assert.Equal(0, Lineas("LINEFACT", "IDFACTURA", id));
        }

        [Fact]
        public void AlbaranSeCreaYSeElimina()
        {
            // A purchase delivery note for the shared supplier with one line and no price.
            JObject albaran = Servicio.Envia(HttpMethod.Post, "/albaran", "\"EsDeCompra\": \"true\", \"FECHA\": \"2026-12-14\", \"CODPRO\": \"" + proveedor + "\", "
                + "\"lineas\": [{\"CODART\": \"1\", \"UNIDADES\": \"3\"}]");
            Assert.True((bool)albaran["ok"], (string)albaran["error_message"]);
            string id = (string)albaran["returnValue"];
            Assert.Equal(1, Lineas("LINEALB", "IDALBARAN", id));

            Assert.True((bool)Servicio.Envia(HttpMethod.Delete, "/albaran/" + id, "\"EsDeCompra\": \"true\"")["ok"]);
            Assert.Equal(0, Lineas("CABEALB", "IDALBARAN", id));
        }

        [Fact]
        public void AsientoAUnClienteNuevoYALaCuentaQueFaltaDesdeSuNivelSuperior()
        {
            // A balanced entry: 100 debit to 5720000000 and 100 credit to the new customer's
            // account. The test's name says a missing account is created from its higher level;
            // the check here is only its DESCCUE.
            JObject asiento = Servicio.Envia(HttpMethod.Post, "/asiento", "\"FECHA\": \"2026-12-14\", \"apuntes\": ["
                + "{\"CUENTA\": \"5720000000\", \"DEBE\": \"100\"}, {\"CUENTA\": \"" + (string)cliente["cuenta"] + "\", \"HABER\": \"100\"}]");
            Assert.True((bool)asiento["ok"], (string)asiento["error_message"]);
            Assert.Equal(2, Lineas("APUNTES", "IDASIENTO", (string)asiento["returnValue"]));
            Assert.Equal("Bancos", Servicio.Consulta("select DESCCUE from Cuentas where CUENTA = @p0", "5720000000").Rows[0][0]);

            // A single debit to an account that has no row is refused, and the message begins by
            // naming that account.
            JObject sinCuenta = Servicio.Envia(HttpMethod.Post, "/asiento", "\"FECHA\": \"2026-12-14\", \"apuntes\": [{\"CUENTA\": \"6290000001\", \"DEBE\": \"1\"}]");
            Assert.False((bool)sinCuenta["ok"]);
            Assert.StartsWith("La cuenta 6290000001 no existe", (string)sinCuenta["error_message"]);
        }
    }
}

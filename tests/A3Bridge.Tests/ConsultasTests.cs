/*
 * Checks the bridge's read routes. The tests cover paging of /all with offset and moreResults, the
 * changes reported since a date or since a REPLOG id, the company, town and accounting lists, and
 * the error given for a where clause that SQL rejects. Records are first created through
 * Servicio.Envia and the results are then checked against direct queries made with
 * Servicio.Consulta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace A3Bridge.Tests
{
    public class ConsultasTests
    {
        /// <summary>
        /// Reads every page of a master and gives the codes in the order they came.
        /// </summary>
        private static List<string> TodasLasPaginas(string maestro, string campo)
        {
            List<string> codigos = new List<string>();
            // offset counts pages, not rows: it grows by one per page. With 21 rows, offsets 0, 1
            // and 2 give 10, 10 and 1 rows, and moreResults is false on the third page.
            for (int offset = 0; ; offset++)
            {
                JObject pagina = Servicio.Get("/" + maestro + "/all", "&offset=" + offset);
                JArray filas = Servicio.Filas(pagina);
                Assert.True(filas.Count <= 10);
                codigos.AddRange(filas.Select(fila => (string)fila[campo]));
                if (!(bool)pagina["moreResults"])
                {
                    return codigos;
                }
                // Only a page followed by more pages must be full, which pins the page size at 10;
                // the last page may hold fewer rows.
                Assert.Equal(10, filas.Count);
            }
        }

        [Theory]
        [InlineData("articulo", "CODART", "Articulo", "\"DESCART\": \"Pagina\"")]
        [InlineData("almacen", "CODALM", "ALMACEN", "\"DESCALM\": \"Pagina\"")]
        public void PaginasConOffsetYMoreResults(string maestro, string campo, string tabla, string campos)
        {
            // Eleven new records guarantee at least two pages whatever the table held before,
            // since a page holds at most 10 rows.
            for (int i = 0; i < 11; i++)
            {
                Assert.True((bool)Servicio.Envia(HttpMethod.Post, "/" + maestro, "\"" + campo + "\": \"\", " + campos)["ok"]);
            }
            List<string> codigos = TodasLasPaginas(maestro, campo);

            // The count read straight from the table must match the rows gathered over all pages,
            // and the next check requires the codes to be distinct, so no row is lost or repeated
            // between pages.
            Assert.Equal(int.Parse(Servicio.Consulta("select COUNT(*) as N from " + tabla).Rows[0]["N"].ToString()), codigos.Count);
            Assert.Equal(codigos.Count, codigos.Distinct().Count());
        }

        [Fact]
        public void ModificadosPorFechaYPorIdrep()
        {
            // Both bounds are taken before the EAN changes below, so each should report only this
            // test's records. EAN-BORRADO is created and then deleted, so it must show up only
            // among the deleted elements.
            string fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            string idrep = Servicio.Consulta("select MAX(IDREP) as IDREP from REPLOG").Rows[0]["IDREP"].ToString();
            Servicio.Envia(HttpMethod.Post, "/ean", "\"CODALT\": \"EAN-MODIFICADO\", \"CODART\": \"1\"");
            Servicio.Envia(HttpMethod.Post, "/ean", "\"CODALT\": \"EAN-BORRADO\", \"CODART\": \"1\"");
            Assert.True((bool)Servicio.Envia(HttpMethod.Delete, "/ean/EAN-BORRADO")["ok"]);

            foreach (string desde in new[] { "&fecha_ultima_actualizacion_a3=" + Uri.EscapeDataString(fecha), "&idrep_ultima_sincronizacion_a3=" + idrep })
            {
                JObject cambios = Servicio.Get("/ean/modified", desde);
                Assert.Equal(new[] { "EAN-MODIFICADO" }, Servicio.Filas(cambios).Select(fila => (string)fila["CODALT"]).ToArray());
                // deletedElements is a string that holds a JSON array, hence the second parse;
                // each element carries the deleted record's key in IDREG1.
                Assert.Equal(new[] { "EAN-BORRADO" }, JArray.Parse((string)cambios["deletedElements"]).Select(fila => (string)fila["IDREG1"]).ToArray());
            }
        }

        [Fact]
        public void EmpresasPoblacionesYDatosContablesSeLeen()
        {
            Assert.Equal(new[] { "DEMO", "PRUEBAS" }, Servicio.Filas(Servicio.Get("/empresas/all")).Select(fila => (string)fila["CODEMP"]).ToArray());
            Assert.Contains("Alcalá de Henares", Servicio.Filas(Servicio.Get("/poblacion/all")).Select(fila => (string)fila["POBLACION"]));
            Assert.Equal(3, Servicio.Filas(Servicio.Get("/DATOSCON")).Count);
        }

        [Fact]
        public void WhereQueSqlRechazaDaElError()
        {
            // NOEXISTE is a column the table lacks, so the query fails. The SQL error text, which
            // names the column, is returned in error_message with ok false.
            JObject respuesta = Servicio.Get("/cliente/all", "&where=" + Uri.EscapeDataString("NOEXISTE = 1"));
            Assert.False((bool)respuesta["ok"]);
            Assert.Contains("NOEXISTE", (string)respuesta["error_message"]);
        }
    }
}

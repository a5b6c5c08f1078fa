// Stand-in for a3ERP's ActiveX document objects Factura, Albaran and Asiento (a3ERPActiveXNET),
// which only an a3ERP installation provides: each document is a header row and its lines, kept in
// the open company's tables in the SQL Server stand-in.
namespace a3ERPActiveXNET
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public abstract class Documento
    {
        private readonly string tablaCabecera;
        private readonly string tablaLineas;
        private readonly string campoId;
        private List<string> camposCabecera;
        private List<string> camposLineas;
        private Dictionary<string, string> cabecera = null;
        private Dictionary<string, string> linea = null;
        private List<Dictionary<string, string>> lineas = new List<Dictionary<string, string>>();
        private decimal idModificado = 0;

        public bool OmitirMensajes { get; set; }

        protected Documento(string tablaCabecera, string tablaLineas, string campoId)
        {
            this.tablaCabecera = tablaCabecera;
            this.tablaLineas = tablaLineas;
            this.campoId = campoId;
        }

        public void Iniciar()
        {
            camposCabecera = BaseDatosA3.Columnas(tablaCabecera);
            camposLineas = BaseDatosA3.Columnas(tablaLineas);
        }

        public void Acabar()
        {
            Cancela();
        }

        public void Cancela()
        {
            cabecera = null;
            linea = null;
            lineas.Clear();
            idModificado = 0;
        }

        protected void NuevoDocumento(string fecha)
        {
            Cancela();
            cabecera = new Dictionary<string, string>();
            set_AsStringCab("FECHA", fecha);
        }

        private static string Campo(List<string> campos, string sCampo, string tabla)
        {
            string campo = campos.FirstOrDefault(c => c.Equals(sCampo, StringComparison.OrdinalIgnoreCase));
            if (campo == null)
            {
                throw new Exception("El campo " + sCampo + " no existe en " + tabla);
            }
            return campo;
        }

        public void set_AsStringCab(string sCampo, string valor)
        {
            if (cabecera == null)
            {
                throw new Exception("No hay ningún documento en edición");
            }
            cabecera[Campo(camposCabecera, sCampo, tablaCabecera)] = valor;
        }

        public void NuevaLinea()
        {
            if (cabecera == null)
            {
                throw new Exception("No hay ningún documento en edición");
            }
            linea = new Dictionary<string, string>();
        }

        public void set_AsStringLin(string sCampo, string valor)
        {
            if (linea == null)
            {
                throw new Exception("No hay ninguna línea en edición");
            }
            linea[Campo(camposLineas, sCampo, tablaLineas)] = valor;
        }

        public void AnadirLinea()
        {
            if (linea == null)
            {
                throw new Exception("No hay ninguna línea en edición");
            }
            lineas.Add(linea);
            linea = null;
        }

        /// <summary>
        /// Saves the new document, or the lines added to the one opened with Modifica; gives its id.
        /// </summary>
        public decimal Anade()
        {
            if (cabecera == null)
            {
                throw new Exception("No hay ningún documento en edición");
            }
            decimal id = idModificado;
            if (id == 0)
            {
                id = Siguiente(campoId, tablaCabecera, "");
                cabecera[campoId] = id.ToString();
                Inserta(tablaCabecera, cabecera);
            }
            decimal numero = Siguiente("NUMLIN", tablaLineas, " where " + campoId + " = @p0", (int)id);
            foreach (Dictionary<string, string> datosLinea in lineas)
            {
                datosLinea[campoId] = id.ToString();
                datosLinea["NUMLIN"] = (numero++).ToString();
                Inserta(tablaLineas, datosLinea);
            }
            Cancela();
            return id;
        }

        private static decimal Siguiente(string campo, string tabla, string where, params object[] valores)
        {
            return decimal.Parse(BaseDatosA3.Consulta("select IFNULL(MAX(" + campo + "), 0) + 1 as SIGUIENTE from " + tabla + where, valores)
                .Rows[0]["SIGUIENTE"].ToString());
        }

        private static void Inserta(string tabla, Dictionary<string, string> valores)
        {
            List<string> columnas = valores.Keys.ToList();
            BaseDatosA3.Ejecuta("insert into " + tabla + " (" + string.Join(", ", columnas) + ") values ("
                + string.Join(", ", columnas.Select((c, i) => "@p" + i)) + ")", columnas.Select(c => (object)valores[c]).ToArray());
        }

        private void Comprueba(decimal id, bool esCompra)
        {
            if (BaseDatosA3.Consulta("select " + campoId + " from " + tablaCabecera + " where " + campoId + " = @p0 and ESCOMPRA = @p1",
                (int)id, esCompra ? "T" : "F").Rows.Count == 0)
            {
                throw new Exception("No existe el documento " + id + (esCompra ? " de compra" : " de venta"));
            }
        }

        /// <summary>
        /// a3ERP refuses a document for a client or supplier that it doesn't hold.
        /// </summary>
        protected void NuevoDeCompraOVenta(string fecha, string codigo, bool esCompra)
        {
            string campo = esCompra ? "CODPRO" : "CODCLI";
            if (BaseDatosA3.Consulta("select " + campo + " from " + (esCompra ? "PROVEED" : "Clientes") + " where " + campo + " = @p0", codigo).Rows.Count == 0)
            {
                throw new Exception("No existe el " + (esCompra ? "proveedor " : "cliente ") + codigo);
            }
            NuevoDocumento(fecha);
            set_AsStringCab(campo, codigo);
            set_AsStringCab("ESCOMPRA", esCompra ? "T" : "F");
        }

        /// <summary>
        /// Opens a saved document so that Anade saves the lines added to it.
        /// </summary>
        public void Modifica(decimal id, bool esCompra)
        {
            Comprueba(id, esCompra);
            Cancela();
            cabecera = new Dictionary<string, string>();
            idModificado = id;
        }

        public void Borra(decimal id, bool esCompra)
        {
            Comprueba(id, esCompra);
            BaseDatosA3.Ejecuta("delete from " + tablaLineas + " where " + campoId + " = @p0", (int)id);
            BaseDatosA3.Ejecuta("delete from " + tablaCabecera + " where " + campoId + " = @p0", (int)id);
        }
    }

    public class Factura : Documento
    {
        public Factura() : base("CABEFACT", "LINEFACT", "IDFACTURA")
        {
        }

        public void Nuevo(string fecha, string codigo, bool esCompra)
        {
            NuevoDeCompraOVenta(fecha, codigo, esCompra);
        }
    }

    public class Albaran : Documento
    {
        public Albaran() : base("CABEALB", "LINEALB", "IDALBARAN")
        {
        }

        public void Nuevo(string fecha, string codigo, bool esCompra)
        {
            NuevoDeCompraOVenta(fecha, codigo, esCompra);
        }
    }

    public class Asiento : Documento
    {
        public Asiento() : base("ASIENTOS", "APUNTES", "IDASIENTO")
        {
        }

        public void Nuevo(string fecha)
        {
            NuevoDocumento(fecha);
        }
    }
}

// Stand-in for a3ERP's ActiveX object Maestro (a3ERPActiveXNET), which only an a3ERP installation
// provides: a cursor over one master table of the open company, kept in the SQL Server stand-in.
// Guarda fills what a3ERP fills (an identity ID, the CUENTA of clients and suppliers, opened in
// Cuentas too) and writes REPLOG as a3ERP does.
namespace a3ERPActiveXNET
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    public class Maestro : IMaestro
    {
        private string nombre = "";
        private List<string> campos = new List<string>();
        private List<string> claves = new List<string>();
        private Dictionary<string, string> registro = null;
        private List<string> clavesRegistro = null;
        private HashSet<string> modificados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public EstadoEntidad Estado { get; private set; } = EstadoEntidad.estSINESTADO;
        public bool OmitirMensajes { get; set; }

        public void Iniciar(string sNombre)
        {
            claves.Clear();
            campos = BaseDatosA3.Columnas(sNombre, claves);
            if (campos.Count == 0)
            {
                throw new Exception("No existe el maestro " + sNombre);
            }
            nombre = sNombre;
            registro = null;
            Estado = EstadoEntidad.estACTIVO;
        }

        public void Acabar()
        {
            registro = null;
            Estado = EstadoEntidad.estSINESTADO;
        }

        private string Tabla
        {
            get { return "\"" + nombre + "\""; }
        }

        private string Campo(string sCampo)
        {
            string campo = campos.FirstOrDefault(c => c.Equals(sCampo, StringComparison.OrdinalIgnoreCase));
            if (campo == null)
            {
                throw new Exception("El campo " + sCampo + " no existe en el maestro " + nombre);
            }
            return campo;
        }

        /// <summary>
        /// V is the first key column's value, or an array with the first key columns' values.
        /// </summary>
        public bool Buscar(object V)
        {
            object[] valores = V as object[] ?? new object[] { V };
            string where = string.Join(" and ", valores.Select((v, i) => "\"" + claves[i] + "\" = @p" + i));
            return Cargar(BaseDatosA3.Consulta("select * from " + Tabla + " where " + where, valores));
        }

        private bool Cargar(DataTable filas)
        {
            registro = null;
            if (filas.Rows.Count == 0)
            {
                return false;
            }
            registro = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string campo in campos)
            {
                registro[campo] = filas.Rows[0][campo].ToString();
            }
            clavesRegistro = claves.Select(c => registro[c]).ToList();
            return true;
        }

        public void Nuevo()
        {
            registro = campos.ToDictionary(c => c, c => "", StringComparer.OrdinalIgnoreCase);
            modificados.Clear();
            Estado = EstadoEntidad.estNUEVO;
        }

        public void Edita()
        {
            if (registro == null)
            {
                throw new Exception("No hay ningún registro del maestro " + nombre + " para editar");
            }
            modificados.Clear();
            Estado = EstadoEntidad.estEDICION;
        }

        public void Cancelar()
        {
            if (Estado == EstadoEntidad.estNUEVO)
            {
                registro = null;
            }
            modificados.Clear();
            Estado = EstadoEntidad.estACTIVO;
        }

        public string this[string sCampo]
        {
            get
            {
                string campo = Campo(sCampo);
                return registro == null ? "" : registro[campo];
            }
            set
            {
                string campo = Campo(sCampo);
                if (Estado != EstadoEntidad.estNUEVO && Estado != EstadoEntidad.estEDICION)
                {
                    throw new Exception("El maestro " + nombre + " no está en edición");
                }
                registro[campo] = value;
                modificados.Add(campo);
            }
        }

        public int get_AsInteger(string sCampo)
        {
            int valor;
            int.TryParse(this[sCampo], out valor);
            return valor;
        }

        public void set_AsInteger(string sCampo, int Value)
        {
            this[sCampo] = Value.ToString();
        }

        /// <summary>
        /// The next free number of the first key column.
        /// </summary>
        public string NuevoCodigoNum()
        {
            DataTable maximo = BaseDatosA3.Consulta("select IFNULL(MAX(CAST(\"" + claves[0] + "\" AS INTEGER)), 0) + 1 as CODIGO from " + Tabla);
            return maximo.Rows[0]["CODIGO"].ToString();
        }

        public void Guarda(bool bSobreescribir)
        {
            bool alta = Estado == EstadoEntidad.estNUEVO;
            if (!alta && Estado != EstadoEntidad.estEDICION)
            {
                throw new Exception("El maestro " + nombre + " no está en edición");
            }
            if (alta)
            {
                Rellena();
                List<string> columnas = modificados.ToList();
                BaseDatosA3.Ejecuta("insert into " + Tabla + " (" + string.Join(", ", columnas.Select(c => "\"" + c + "\""))
                    + ") values (" + string.Join(", ", columnas.Select((c, i) => "@p" + i)) + ")",
                    columnas.Select(c => (object)registro[c]).ToArray());
            }
            else if (modificados.Count > 0)
            {
                List<string> columnas = modificados.ToList();
                List<object> valores = columnas.Select(c => (object)registro[c]).Concat(clavesRegistro).ToList();
                BaseDatosA3.Ejecuta("update " + Tabla + " set " + string.Join(", ", columnas.Select((c, i) => "\"" + c + "\" = @p" + i))
                    + " where " + string.Join(" and ", claves.Select((c, i) => "\"" + c + "\" = @p" + (columnas.Count + i))),
                    valores.ToArray());
            }
            AbreCuenta();
            List<string> valoresClave = claves.Select(c => registro[c]).ToList();
            EscribeReplog(alta ? "ALT" : "MOD", valoresClave);
            Estado = EstadoEntidad.estACTIVO;
            modificados.Clear();
            Buscar(valoresClave.Cast<object>().ToArray());
        }

        /// <summary>
        /// The first value for the clients' master, the second for the suppliers', null for any other.
        /// </summary>
        private string SegunClientesOProveedores(string deClientes, string deProveedores)
        {
            return nombre.Equals("Clientes", StringComparison.OrdinalIgnoreCase) ? deClientes
                : nombre.Equals("PROVEED", StringComparison.OrdinalIgnoreCase) ? deProveedores : null;
        }

        /// <summary>
        /// What a3ERP fills on a new record: an identity ID, and the account of a client or supplier.
        /// </summary>
        private void Rellena()
        {
            if (campos.Contains("ID") && !claves.Contains("ID") && registro["ID"] == "")
            {
                registro["ID"] = BaseDatosA3.Consulta("select IFNULL(MAX(ID), 0) + 1 as ID from " + Tabla).Rows[0]["ID"].ToString();
                modificados.Add("ID");
            }
            string raiz = SegunClientesOProveedores("430", "400");
            if (raiz != null && registro["CUENTA"] == "")
            {
                registro["CUENTA"] = raiz + registro[claves[0]].Trim().PadLeft(7, '0');
                modificados.Add("CUENTA");
            }
        }

        /// <summary>
        /// a3ERP opens a client's or supplier's account in the chart of accounts, named after it.
        /// </summary>
        private void AbreCuenta()
        {
            string campoNombre = SegunClientesOProveedores("NOMCLI", "NOMPRO");
            if (campoNombre != null && registro["CUENTA"] != ""
                && BaseDatosA3.Consulta("select CUENTA from Cuentas where CUENTA = @p0", registro["CUENTA"]).Rows.Count == 0)
            {
                BaseDatosA3.Ejecuta("insert into Cuentas (CUENTA, DESCCUE) values (@p0, @p1)", registro["CUENTA"], registro[campoNombre]);
            }
        }

        public void Borrar()
        {
            if (registro == null)
            {
                throw new Exception("No hay ningún registro del maestro " + nombre + " para borrar");
            }
            BaseDatosA3.Ejecuta("delete from " + Tabla + " where " + string.Join(" and ", claves.Select((c, i) => "\"" + c + "\" = @p" + i)),
                clavesRegistro.Cast<object>().ToArray());
            EscribeReplog("BOR", clavesRegistro);
            registro = null;
            Estado = EstadoEntidad.estACTIVO;
        }

        private void EscribeReplog(string movimiento, List<string> valoresClave)
        {
            List<string> columnas = new List<string> { "TABLA", "MOVIMIENTO", "FECHA", "USUARIO" };
            List<object> valores = new List<object> { nombre, movimiento, BaseDatosA3.Ahora(), BaseDatosA3.usuario };
            for (int i = 0; i < valoresClave.Count && i < 9; i++)
            {
                columnas.Add("IDREG" + (i + 1));
                valores.Add(valoresClave[i]);
            }
            BaseDatosA3.Ejecuta("insert into REPLOG (" + string.Join(", ", columnas) + ") values ("
                + string.Join(", ", columnas.Select((c, i) => "@p" + i)) + ")", valores.ToArray());
        }
    }
}

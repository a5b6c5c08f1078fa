// Stand-in for a3ERP's ActiveX objects (a3ERPActiveXNET), which only an a3ERP installation
// provides: the database access shared by Enlace, Maestro and the documents. It reaches the SQL
// Server stand-in (stubs/SqlServer) at the data source that A3ERP_SERVIDOR_SQL names, this
// machine's port 1433 when it is not set.
namespace a3ERPActiveXNET
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;

    internal static class BaseDatosA3
    {
        internal const string BASE_DATOS_SISTEMA = "A3ERP$SISTEMA";

        /// <summary>
        /// Company database that Enlace opened last, and the user that logged in.
        /// </summary>
        internal static string baseDatosEmpresa = "";
        internal static string usuario = "";

        internal static string Servidor
        {
            get { return Environment.GetEnvironmentVariable("A3ERP_SERVIDOR_SQL") ?? "localhost,1433"; }
        }

        internal static string CadenaConexion(string baseDatos)
        {
            return "Data Source=" + Servidor + ";Initial Catalog=" + baseDatos;
        }

        private static SqlCommand Comando(SqlConnection conexion, string sql, object[] valores)
        {
            SqlCommand comando = new SqlCommand(sql, conexion);
            for (int i = 0; i < valores.Length; i++)
            {
                comando.Parameters.AddWithValue("@p" + i, valores[i] ?? DBNull.Value);
            }
            return comando;
        }

        private static SqlConnection Conectar(string baseDatos)
        {
            if (baseDatos == "")
            {
                throw new Exception("No hay ninguna empresa abierta en el enlace con a3ERP");
            }
            SqlConnection conexion = new SqlConnection(CadenaConexion(baseDatos) + ";User ID=" + usuario);
            conexion.Open();
            return conexion;
        }

        /// <summary>
        /// Runs a select whose values are the parameters @p0, @p1…; the company database unless
        /// another one is named.
        /// </summary>
        internal static DataTable Consulta(string sql, params object[] valores)
        {
            return ConsultaEn(baseDatosEmpresa, sql, valores);
        }

        internal static DataTable ConsultaEn(string baseDatos, string sql, params object[] valores)
        {
            using (SqlConnection conexion = Conectar(baseDatos))
            using (SqlDataAdapter adaptador = new SqlDataAdapter(Comando(conexion, sql, valores)))
            {
                DataTable tabla = new DataTable();
                adaptador.Fill(tabla);
                return tabla;
            }
        }

        internal static int Ejecuta(string sql, params object[] valores)
        {
            using (SqlConnection conexion = Conectar(baseDatosEmpresa))
            {
                return Comando(conexion, sql, valores).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The table's columns in order, and its key columns in key order; none when it doesn't exist.
        /// </summary>
        internal static List<string> Columnas(string tabla, List<string> claves = null)
        {
            List<string> columnas = new List<string>();
            SortedList<int, string> orden = new SortedList<int, string>();
            foreach (DataRow fila in Consulta("select name, pk from pragma_table_info(@p0)", tabla).Rows)
            {
                columnas.Add(fila["name"].ToString());
                int pk = int.Parse(fila["pk"].ToString());
                if (pk > 0)
                {
                    orden.Add(pk, fila["name"].ToString());
                }
            }
            if (claves != null)
            {
                claves.AddRange(orden.Values);
            }
            return columnas;
        }

        internal static string Ahora()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

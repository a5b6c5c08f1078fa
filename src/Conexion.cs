/*
 * Keeps one static SqlConnection behind a lazily created shared instance. AbrirConexion reopens
 * that connection with a given connection string, GenerarConexion builds such a string from an
 * existing one's Data Source and Initial Catalog plus a user and password, and Buscar fills a
 * DataTable from a query on it. AbrirConexion has to run before Buscar, since the connection
 * starts null.
 */
using System;
using System.Data;
using System.Data.SqlClient;


namespace A3Bridge
{
    class Conexion
    {
        private static object syncRoot = new object();
        private static Conexion conexion = null;
        public static Conexion ConexionSql
        {
            get
            {
                if (conexion == null)
                {
                    lock (syncRoot)
                    {
                        conexion = new Conexion();
                    }
                }
                return conexion;
            }
        }

        private static SqlConnection sqlConexion = null;

        public void AbrirConexion(string conexionoldb)
        {
            if (sqlConexion == null)
                sqlConexion = new SqlConnection();

            // Closing first lets ConnectionString be replaced, which SqlConnection refuses while
            // the connection is open; Close on an already closed connection does nothing.
            sqlConexion.Close();

            sqlConexion.ConnectionString = conexionoldb;
            sqlConexion.Open();
        }

        public void CerrarConexion()
        {
            if (sqlConexion != null)
                sqlConexion.Close();
        }

        public string GenerarConexion(string conexionErp, string usuario, string password, string BaseDeDatos = "")
        {
            string User = usuario;
            string Server = "";
            string Pass = password;

            string[] datosConexion = conexionErp.Split(';');

            foreach (var dato in datosConexion)
            {
                var parametros = dato.Split('=');

                // Keys match only as exact upper-cased text, and a passed BaseDeDatos wins over
                // the catalog found here; for example "Data Source=SRV;Initial Catalog=EMP" with
                // no BaseDeDatos gives server SRV and catalog EMP.
                if (parametros[0].ToUpper() == "INITIAL CATALOG")
                {
                    if (BaseDeDatos == "")
                    {
                        BaseDeDatos = parametros[1];
                    }
                }

                if (parametros[0].ToUpper() == "DATA SOURCE")
                    Server = parametros[1];

            }

            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = Server;
            builder.InitialCatalog = BaseDeDatos;
            builder.UserID = User;
            builder.Password = Pass;

            return builder.ConnectionString;

        }

        public DataTable Buscar(string sql)
        {
            DataTable dt = new DataTable();
            // Fill opens the shared connection itself if it is closed and closes it again
            // afterwards, leaving an already open one open.
            using (SqlDataAdapter sda = new SqlDataAdapter(sql, sqlConexion))
            {
                sda.Fill(dt);
            }
            return dt;

        } 

    }
}

// Stand-in for a3ERP's ActiveX object Enlace (a3ERPActiveXNET), which only an a3ERP installation
// provides. Any user logs in (a sign-in stand-in); a company is opened when A3ERP$SISTEMA's
// EMPRESAS lists it, and its database is reached through the SQL Server stand-in.
namespace a3ERPActiveXNET
{
    using System;
    using System.Data;

    public class Enlace : IEnlace
    {
        private string baseDatos = "";

        public EstadoEnlace Estado { get; private set; } = EstadoEnlace.estNOACTIVO;
        public string EmpresaActiva { get; private set; } = "";
        public string Usuario { get; private set; } = "";
        public bool RaiseOnException { get; set; }
        public bool VerBarraDeProgreso { get; set; }

        public string Conexion
        {
            get { return BaseDatosA3.CadenaConexion(baseDatos); }
        }

        /// <summary>
        /// In this stub the password is ignored and the call always returns true, whereas a3ERP
        /// checks the user's credentials and returns false when they are wrong.
        /// </summary>
        public bool LoginUsuario(string sUsuario, string sPassword)
        {
            Usuario = sUsuario;
            BaseDatosA3.usuario = sUsuario;
            Estado = EstadoEnlace.estACTIVO;
            return true;
        }

        public void Iniciar(string sEmpresa, string sUbicacion = "")
        {
            Abrir(BaseDatosA3.ConsultaEn(BaseDatosA3.BASE_DATOS_SISTEMA,
                "select CODEMP, BASEDATOS from EMPRESAS where CODEMP = @p0", sEmpresa), sEmpresa);
        }

        public bool SelecEmpresaActiva()
        {
            Abrir(BaseDatosA3.ConsultaEn(BaseDatosA3.BASE_DATOS_SISTEMA,
                "select CODEMP, BASEDATOS from EMPRESAS order by IDEMPRESA limit 1"), "");
            return true;
        }

        public bool SelecEmpresa()
        {
            return SelecEmpresaActiva();
        }

        private void Abrir(DataTable empresas, string sEmpresa)
        {
            if (Estado == EstadoEnlace.estNOACTIVO)
            {
                throw new Exception("No se ha iniciado sesión en a3ERP");
            }
            if (empresas.Rows.Count == 0)
            {
                throw new Exception("La empresa " + sEmpresa + " no existe en a3ERP");
            }
            EmpresaActiva = empresas.Rows[0]["CODEMP"].ToString();
            baseDatos = empresas.Rows[0]["BASEDATOS"].ToString();
            BaseDatosA3.baseDatosEmpresa = baseDatos;
            Estado = EstadoEnlace.estCONECTADO;
        }

        public void Acabar()
        {
            EmpresaActiva = "";
            baseDatos = "";
            BaseDatosA3.baseDatosEmpresa = "";
            Estado = EstadoEnlace.estNOACTIVO;
        }
    }
}

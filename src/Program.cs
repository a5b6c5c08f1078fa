/*
 * Starts a Windows Forms program that serves a Nancy self-hosted HTTP service on localhost. Main
 * reads the command-line switches, exits if IsOnlyProcess reports another process, creates
 * FormMain and connects ICSSingleton's log and error callbacks to it. It then builds the host on
 * the port from Parametros and runs a message loop with no main form. The static formMain is
 * shared by all helpers, so it must be assigned before any of them run. Error_Provider stops the
 * service after each reported error and restarts it within set limits.
 */
using Nancy.Hosting.Self;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;

namespace A3Bridge
{
    /// <summary>
    /// Forwards messages to Program.formMain, so it works only after Main has assigned that field.
    /// </summary>
    public class LoggerFormulario : ILogger
    {
        public void Log(string mensaje)
        {
            Program.formMain.Log(mensaje);
        }
    }
    static class Program
    {
        public static FormMain formMain;
        /// <summary>
        /// Counts Error_Provider calls for the life of the process; nothing shown here resets it.
        /// </summary>
        public static int numErrores = 0;
        /// <summary>
        /// Each step has its own catch, so a failure while stopping still lets the program exit.
        /// ExitThread ends the loop started by Application.Run in Main.
        /// </summary>
        public static void Cerrar()
        {
            try
            {
                formMain.PararServicio();
            }
            catch { }
            try
            {
                formMain.nancyHost = null;
            }
            catch { }
            Application.ExitThread();

            Application.Exit();
        }
        /// <summary>
        /// Stops and then starts the service; errors from either step are discarded without
        /// logging.
        /// </summary>
        public static void ReiniciarServicio()
        {
            try
            {
                formMain.PararServicio();
            }
            catch { }
            try
            {
                formMain.IniciaServicioAsync();
            }
            catch { }
        }
        public static bool Fake { get; set; }
        /// <summary>
        /// Punto de entrada principal para la aplicación.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool checkRunning = true;

            foreach (string valor in args)
            {
                // Matching is a case-insensitive substring test, so "/REG_CURRENT_USER" also
                // counts. It must run before any parameter is read.
                if (valor.ToLower().Contains("reg_current_user"))
                    ICSSingleton.Instance.Parametros.setUsarCurrentUser(true);

                if (valor.ToLower().Contains("dont_check_process_running"))
                    checkRunning = false;
            }

            if (checkRunning)
            {
                if (!ProcessChecker.IsOnlyProcess("A3Bridge"))
                {
                    return;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Registers Error_Provider as the callback through which ICSSingleton reports
            // exceptions.
            ICSSingleton.Instance._errorProvider = new ICSSingleton.delegadoErrorProvider(Error_Provider);

            formMain = new FormMain();

            formMain.MostrarIcono();
            formMain.Log("Iniciando aplicación...");
            if (ICSSingleton.Instance.Parametros.getUsarCurrentUser())
            {
                formMain.Log("Leyendo parámetros de HKEY_CURRENT_USER...");
            }
            else
            {
                formMain.Log("Leyendo parámetros de HKEY_LOCAL_MACHINE...");
            }
            // From here on, messages logged through ICSSingleton appear in the form.
            ICSSingleton.Instance._log = new ICSSingleton.delegadoLog(formMain.Log);

            formMain.Show();
            try
            {
                var config = new HostConfiguration();
                // The stored port text becomes an integer and is bound to localhost only.
                int puerto = AccesoDatos.ToInt(ICSSingleton.Instance.Parametros.PuertoAPIREST, 0);
                string URLIP = "http://localhost:" + puerto;
                var uri = new Uri(URLIP);
                formMain.Log("Creando servicio en puerto " + puerto);

                formMain.nancyHost = new NancyHost(config, uri);
                formMain.IniciaServicioAsync();
            }
            catch (Exception error)
            {
                formMain.Log(error.ToString());
            }
            // Run without a form keeps the program alive until ExitThread is called, as Cerrar
            // does; closing the window alone does not end it.
            Application.Run();
            Application.Exit();
        }
        /// <summary>
        /// Socket errors are written with Log and all others with LogError, each with the inner
        /// exception when present.
        /// </summary>
        public static void Error_Provider(object sender, Exception e)
        {
            numErrores++;

            if (e is SocketException || e.InnerException is SocketException)
            {
                formMain.Log("***********************************************************************");
                formMain.Log("EXCEPTION:\n" + e.ToString());
                formMain.Log("***********************************************************************");
                formMain.Log("EXCEPTION:\n" + e.Message);
                formMain.Log("***********************************************************************");

                if (e.InnerException != null)
                {
                    formMain.Log("INNER EXCEPTION:\n" + e.InnerException.ToString());
                    formMain.Log("***********************************************************************");

                    formMain.Log("ERROR:\n" + e.InnerException.Message);
                    formMain.Log("***********************************************************************");
                }
            }
            else
            {
                formMain.LogError("***********************************************************************");
                formMain.LogError("EXCEPTION:\n" + e.ToString());
                formMain.LogError("***********************************************************************");
                formMain.LogError("EXCEPTION:\n" + e.Message);
                formMain.LogError("***********************************************************************");

                if (e.InnerException != null)
                {
                    formMain.LogError("INNER EXCEPTION:\n" + e.InnerException.ToString());
                    formMain.LogError("***********************************************************************");

                    formMain.LogError("ERROR:\n" + e.InnerException.Message);
                    formMain.LogError("***********************************************************************");
                }
            }
            // Always stops the service. It restarts only on the first three errors and only when
            // the inner exception is not IOException or UnauthorizedAccessException; for example,
            // the fourth call brings numErrores to 4 and leaves the service stopped.
            formMain.PararServicio();
            if (numErrores > 3) return;
            if (e.InnerException is IOException) return;
            if (e.InnerException is UnauthorizedAccessException) return;
            formMain.IniciaServicioAsync();
        }
    }
}

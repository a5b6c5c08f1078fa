/*
 * Runs A3Bridge as a whole program and tests its settings. Some tests launch A3Bridge.exe under
 * mono on a free port and wait until the version endpoint answers 2.5; others check that settings
 * written through one Parametros instance are read back by another. One test calls the error
 * handler on an in-process host and expects the service to come back up with the error counter at
 * 1. Launched processes are killed in finally blocks so they do not outlive a test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;
using Xunit;

namespace A3Bridge.Tests
{
    public class ProgramaTests
    {
        private static bool Responde(string url)
        {
            // Tries up to 100 times at 200 ms intervals, about 20 seconds in all. A refused
            // connection while the service is still starting surfaces through .Result as an
            // AggregateException and only leads to another try.
            for (int intento = 0; intento < 100; intento++)
            {
                try
                {
                    using (HttpClient cliente = new HttpClient())
                    {
                        if (cliente.GetStringAsync(url).Result == "2.5")
                        {
                            return true;
                        }
                    }
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(200);
            }
            return false;
        }

        /// <summary>
        /// Starts A3Bridge.exe as a user does, with the service on a free port; gives that port.
        /// </summary>
        private static string Arranca(Parametros parametros, out Process programa)
        {
            // The port is written into the settings before launch, so the started program reads it
            // and listens there.
            string puerto = Servicio.PuertoLibre().ToString();
            parametros.PuertoAPIREST = puerto;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "A3Bridge.exe");
            programa = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" reg_current_user dont_check_process_running") { UseShellExecute = false });
            // Arranca returns only after the service answers with version 2.5; otherwise the
            // assertion fails.
            Assert.True(Responde("http://localhost:" + puerto + "/A3ERP/version?" + Servicio.CabeceraGet));
            return puerto;
        }

        [Fact]
        public void ArrancaConLaVentanaYElServicioEnElPuertoConfigurado()
        {
            Parametros parametros = new Parametros();
            parametros.setUsarCurrentUser(true);
            Process programa = null;
            try
            {
                Arranca(parametros, out programa);
                // While the launched program runs, IsOnlyProcess("A3Bridge") is expected to be
                // false.
                Assert.False(ProcessChecker.IsOnlyProcess("A3Bridge"));
            }
            finally
            {
                // Killing the program in finally frees its port and process even when an assertion
                // fails.
                programa?.Kill();
            }
        }

        [Fact]
        public async Task SinContrasenaGuardadaUnaLlamadaLlegaAA3ERP()
        {
            Parametros parametros = new Parametros();
            parametros.setUsarCurrentUser(true);
            parametros.UserA3ERP = "pruebas";
            // The stored ciphered password is emptied, yet a real call to /cliente/all must still
            // succeed.
            parametros.SetValor("Password_A3ERP_Ciph", "");
            Process programa = null;
            try
            {
                string puerto = Arranca(parametros, out programa);
                using (HttpClient cliente = new HttpClient())
                {
                    JObject respuesta = JObject.Parse(await cliente.GetStringAsync("http://localhost:" + puerto + "/A3ERP/cliente/all?offset=0&" + Servicio.CabeceraGet));
                    Assert.True((bool)respuesta["ok"], (string)respuesta["error_message"]);
                }
            }
            finally
            {
                programa?.Kill();
            }
        }

        [Fact]
        public void LaContrasenaGuardadaSeLeeTrasReiniciar()
        {
            // Two instances over the same current-user settings: what one writes, the other reads.
            Parametros guardado = new Parametros();
            guardado.setUsarCurrentUser(true);
            guardado.PasswordA3ERP = "contraseña secreta";

            Parametros leido = new Parametros();
            leido.setUsarCurrentUser(true);
            Assert.Equal("contraseña secreta", leido.PasswordA3ERP);
            // The A3ERP password is stored in ciphered form under Password_A3ERP_Ciph, which must
            // not be empty.
            Assert.NotEqual("", guardado.GetValor("Password_A3ERP_Ciph"));

            guardado.PasswordICS = "clave de ICS";
            Assert.Equal("clave de ICS", leido.PasswordICS);
            // The ICS key is read back, yet the plain PasswordICS value stays empty.
            Assert.Equal("", guardado.GetValor("PasswordICS"));
        }

        [Fact]
        public void UnErrorDelServicioLoDetieneYLoVuelveAIniciar()
        {
            int puerto = Servicio.PuertoLibre();
            // FormMain is given a started host on a free port, and the error counter is reset, so
            // that the handler has a running service to stop and start again.
            Program.formMain = new FormMain();
            Program.formMain.nancyHost = new NancyHost(new HostConfiguration(), new Uri("http://localhost:" + puerto));
            Program.formMain.nancyHost.Start();
            Program.numErrores = 0;
            try
            {
                // After one error the service must answer again, and the counter must read 1.
                Program.Error_Provider(null, new Exception("Fallo del servicio"));
                Assert.True(Responde("http://localhost:" + puerto + "/A3ERP/version?" + Servicio.CabeceraGet));
                Assert.Equal(1, Program.numErrores);
            }
            finally
            {
                Program.formMain.PararServicio();
            }
        }
    }
}

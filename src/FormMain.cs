using Nancy.Hosting.Self;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace A3Bridge
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Created and assigned by Program. It may be null, and Program sets it to null on exit.
        /// </summary>
        public NancyHost nancyHost = null;

        // Serializes Start and Stop, which may be called from the window's thread and from worker
        // threads (Program.Error_Provider).
        private readonly object bloqueoServicio = new object();
        private bool cerrando = false;

        public FormMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Safe from any thread. Once the window has a handle, the line is appended on the window's
        /// thread.
        /// </summary>
        public void Log(string mensaje)
        {
            AgregarLinea(txtLog, mensaje);
        }

        public void LogError(string mensaje)
        {
            AgregarLinea(txtLogError, mensaje);
        }

        private void AgregarLinea(TextBox caja, string mensaje)
        {
            // A TextBox only breaks lines on "\r\n", and the exception messages use "\n".
            string texto = (mensaje ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            string linea = DateTime.Now.ToString("HH:mm:ss") + " " + texto + Environment.NewLine;
            try
            {
                if (IsHandleCreated && InvokeRequired)
                {
                    BeginInvoke(new Action(() => caja.AppendText(linea)));
                }
                else if (!caja.IsDisposed)
                {
                    caja.AppendText(linea);
                }
            }
            catch (InvalidOperationException)
            {
                // The window is being destroyed while closing, so the line is dropped.
            }
        }

        public void MostrarIcono()
        {
            notifyIcon.Visible = true;
        }

        /// <summary>
        /// Safe from any thread. Does nothing when there is no host.
        /// </summary>
        public void PararServicio()
        {
            lock (bloqueoServicio)
            {
                if (nancyHost != null)
                {
                    nancyHost.Stop();
                    Log("Servicio detenido");
                }
            }
        }

        /// <summary>
        /// Returns at once and starts the host on a worker thread. A failure is passed to
        /// ICSSingleton.Instance._errorProvider, outside the lock, because Program.Error_Provider
        /// stops and restarts the service.
        /// </summary>
        public void IniciaServicioAsync()
        {
            Task.Run(() =>
            {
                try
                {
                    lock (bloqueoServicio)
                    {
                        if (nancyHost == null)
                        {
                            Log("No hay servicio que iniciar");
                            return;
                        }
                        nancyHost.Start();
                    }
                    Log("Servicio escuchando en http://localhost:" + ICSSingleton.Instance.Parametros.PuertoAPIREST);
                }
                catch (Exception ex)
                {
                    if (ICSSingleton.Instance._errorProvider != null)
                    {
                        ICSSingleton.Instance._errorProvider(this, ex);
                    }
                    else
                    {
                        LogError(ex.ToString());
                    }
                }
            });
        }

        private void MostrarVentana(object sender, EventArgs e)
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void Configuracion_Click(object sender, EventArgs e)
        {
            try
            {
                FormConfig formConfig = new FormConfig();
                formConfig.saveConfigAction(guardado =>
                {
                    if (guardado)
                    {
                        Program.ReiniciarServicio();
                    }
                });
                formConfig.Show();
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        private void Salir_Click(object sender, EventArgs e)
        {
            Salir();
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            Salir();
        }

        /// <summary>
        /// Program.Cerrar calls Application.Exit, which raises FormClosing again. The flag makes
        /// the second call return.
        /// </summary>
        private void Salir()
        {
            if (cerrando) return;
            cerrando = true;
            notifyIcon.Visible = false;
            Program.Cerrar();
        }
    }
}

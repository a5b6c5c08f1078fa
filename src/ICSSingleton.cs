using System;

namespace A3Bridge
{
    /// <summary>
    /// One instance for the whole program: its settings, and the log and error handlers that
    /// Program sets once the main form exists.
    /// </summary>
    public class ICSSingleton
    {
        public delegate void delegadoLog(string mensaje);
        public delegate void delegadoErrorProvider(object sender, Exception e);

        public delegadoLog _log = null;
        public delegadoErrorProvider _errorProvider = null;

        private static readonly ICSSingleton instance = new ICSSingleton();
        public static ICSSingleton Instance
        {
            get { return instance; }
        }

        public Parametros Parametros { get; } = new Parametros();

        /// <summary>
        /// Lines logged before Program sets _log are dropped.
        /// </summary>
        public void Log(string mensaje)
        {
            if (_log != null)
            {
                _log(mensaje);
            }
        }
    }
}

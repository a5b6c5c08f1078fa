using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace A3Bridge
{
    public static class ProcessChecker
    {
        /// <summary>
        /// False when another process with this name, other than the current one, is running.
        /// </summary>
        public static bool IsOnlyProcess(string nombre)
        {
            int actual = Process.GetCurrentProcess().Id;
            return !Process.GetProcesses().Any(proceso => proceso.Id != actual && EsDelPrograma(proceso, nombre));
        }

        /// <summary>
        /// Under Mono a program runs as "mono nombre.exe", so its command line names it.
        /// </summary>
        private static bool EsDelPrograma(Process proceso, string nombre)
        {
            try
            {
                string lineaDeOrdenes = "/proc/" + proceso.Id + "/cmdline";
                return proceso.ProcessName == nombre || (File.Exists(lineaDeOrdenes)
                    && File.ReadAllText(lineaDeOrdenes).Split('\0').Any(argumento => Path.GetFileName(argumento) == nombre + ".exe"));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

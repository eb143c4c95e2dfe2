using System;
using System.Reflection;

namespace TelroRex
{
    /// Versión de la aplicación, para la ventana «Acerca de» y el aviso de
    /// novedades.
    ///
    /// Se lee del ensamblado: no se escribe a mano en ningún lado.
    public static class VersionApp
    {
        public static string Corta
        {
            get
            {
                // Solo «major.minor»: el aviso de novedades no reaparece con
                // cada compilación.
                var p = Numero.Split('.');
                // "1.5.2" gives "1.5". A value without a dot is returned whole.
                return p.Length >= 2 ? p[0] + "." + p[1] : Numero;
            }
        }

        /// Versión con el sistema operativo: «major.minor.build para Windows».
        public static string Completa => Numero + " para " +
            (OperatingSystem.IsWindows() ? "Windows" : "Linux");

        private static string Leer()
        {
            try
            {
                var asm = typeof(VersionApp).Assembly;
                string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(info))
                {
                    // "1.5.2+abc" gives "1.5.2".
                    int mas = info.IndexOf('+');     // fuera el sufijo de git
                    return mas >= 0 ? info[..mas] : info;
                }
                var v = asm.GetName().Version;
                // Without an informational version, the revision part is left out.
                if (v != null) return v.Major + "." + v.Minor + "." + v.Build;
            }
            catch { }
            // Any failure yields "0.0.0", never null.
            return "0.0.0";
        }

        /// Número de versión del binario, sin la revisión: «major.minor.build».
        public static readonly string Numero = Leer();
    }
}

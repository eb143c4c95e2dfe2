using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TelroRex.Prov
{
    /// <summary>
    /// Recoge el modelo y el sistema operativo del equipo.
    /// Todo a cadena vacia si algo falla.
    /// </summary>
    public static class InfoEquipo
    {
        /// <summary>
        /// Fabricante si no va repetido en el modelo, y el modelo.
        /// - Windows: BIOS del registro (SystemManufacturer/SystemProductName).
        /// - Linux:   /sys/class/dmi/id/sys_vendor + product_name.
        /// Si no hay nada, el nombre del equipo. Maximo 80 caracteres.
        /// </summary>
        public static string Modelo()
        {
            // Any other failure returns "", not the machine name.
            try
            {
                string fab, prod;
                if (OperatingSystem.IsWindows())
                {
                    // A missing key leaves k null, and missing or non-string values become "", so
                    // both fields can end up empty.
                    using var k = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                    fab  = (k?.GetValue("SystemManufacturer") as string ?? "").Trim();
                    prod = (k?.GetValue("SystemProductName")  as string ?? "").Trim();
                }
                else
                {
                    fab  = LeerSys("/sys/class/dmi/id/sys_vendor");
                    prod = LeerSys("/sys/class/dmi/id/product_name");
                }
                // An empty fab always matches StartsWith, so m stays prod with no leading space.
                // Otherwise the maker is prefixed only when prod doesn't already begin with it:
                // "Fab" + "Fab X1" stays "Fab X1".
                var m = prod.StartsWith(fab, StringComparison.OrdinalIgnoreCase) ? prod : fab + " " + prod;
                // Removes the trailing space left by fab + " " when prod is empty.
                m = m.Trim();
                if (m.Length == 0) m = Environment.MachineName;
                return m.Length > 80 ? m.Substring(0, 80) : m;
            }
            catch { return ""; }
        }

        /// <summary>
        /// OS con arquitectura ("Windows 11 (x64)"). Maximo 80 caracteres.
        /// </summary>
        public static string So()
        {
            try
            {
                var s = RuntimeInformation.OSDescription.Trim()
                        + " (" + RuntimeInformation.OSArchitecture.ToString() + ")";
                return s.Length > 80 ? s.Substring(0, 80) : s;
            }
            catch { return ""; }
        }

        /// <summary>
        /// A missing or unreadable file gives "" instead of throwing, so Modelo still falls back to
        /// the machine name.
        /// </summary>
        private static string LeerSys(string ruta)
        {
            try { return File.Exists(ruta) ? File.ReadAllText(ruta).Trim() : ""; }
            catch { return ""; }
        }
    }
}

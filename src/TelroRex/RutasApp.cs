using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TelroRex
{
    /// Rutas multiplataforma de la aplicación.
    ///
    /// En Linux las carpetas siguen FreeDesktop (XDG); si el sistema no
    /// devuelve una carpeta se recae en rutas bajo HOME o en la carpeta
    /// temporal. Las carpetas se crean y se comprueba que la configuración
    /// sea escribible.
    public static class RutasApp
    {
        private const string Carpeta = "lanralor";
        private const string Fabricante = "VALRELIO";
        private static readonly object _candado = new object();
        /// <summary>
        /// Set only after every folder is created and the config folder checked, so a failed
        /// Preparar can be retried.
        /// </summary>
        private static bool _listo;

        public static bool EsLinux
            => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        /// Ruta de los datos de la aplicación (binarios, sonidos, imágenes).
        public static string Binario
            => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// Carpeta de la configuración del usuario.
        public static string Config { get; private set; } = "";

        /// <summary>
        /// Config is "" until Preparar runs, so before that this is the bare relative name
        /// "linphonerc".
        /// </summary>
        public static string ArchivoConfig => Path.Combine(Config, "linphonerc");

        // Datos que no son configuración (descargas, logs) y la cache. En
        // Windows la cache va dentro de la carpeta de datos.
        public static string Datos { get; private set; } = "";
        public static string Cache { get; private set; } = "";
        public static string Descargas { get; private set; } = "";
        public static string Bitacoras { get; private set; } = "";

        /// La configuración factory sigue en la ruta de la aplicación.
        public static string ArchivoFabrica
            => Path.Combine(Binario, "linphonerc-factory");

        /// Plugins de medios: se buscan bajo la carpeta del binario
        /// (lib/mediastreamer/plugins, mediastreamer/plugins o plugins); si no
        /// hay ninguna, la propia carpeta del binario.
        public static string Plugins
        {
            get
            {
                // Checked in order, and the first folder that exists wins.
                string[] candidatos =
                {
                    Path.Combine(Binario, "lib", "mediastreamer", "plugins"),
                    Path.Combine(Binario, "mediastreamer", "plugins"),
                    Path.Combine(Binario, "plugins"),
                };
                foreach (var c in candidatos)
                    if (Directory.Exists(c)) return c;
                return Binario;
            }
        }

        /// Determina y crea las carpetas al arrancar.
        public static void Preparar()
        {
            lock (_candado)
            {
                if (_listo) return;

                string local = CarpetaSistema(Environment.SpecialFolder.LocalApplicationData);
                string roaming = CarpetaSistema(Environment.SpecialFolder.ApplicationData);

                // Linux has no vendor level. On Windows the paths are, for example,
                // %LOCALAPPDATA%\VALRELIO\lanralor.
                if (EsLinux)
                {
                    Datos = Path.Combine(local, Carpeta);
                    Config = Path.Combine(roaming, Carpeta);
                    Cache = Path.Combine(CacheLinux(), Carpeta);
                }
                else
                {
                    Datos = Path.Combine(local, Fabricante, Carpeta);
                    Config = Path.Combine(roaming, Fabricante, Carpeta);
                    Cache = Path.Combine(Datos, "cache");
                }
                Descargas = Path.Combine(Datos, "descargas");
                Bitacoras = Path.Combine(Datos, "logs");

                Crear(Datos);
                Crear(Config);
                Crear(Cache);
                Crear(Descargas);
                Crear(Bitacoras);
                // Startup fails here rather than at the first config save.
                VerificarEscritura(Config);

                _listo = true;
            }
        }

        private static string CarpetaSistema(Environment.SpecialFolder cual)
        {
            // En Linux GetFolderPath puede devolver vacía la carpeta pedida.
            string ruta = Environment.GetFolderPath(cual, Environment.SpecialFolderOption.DoNotVerify);
            if (!string.IsNullOrWhiteSpace(ruta)) return ruta;

            string home = Environment.GetEnvironmentVariable("HOME") ?? "";

            // Sin carpeta del sistema: ~/.local/share, o la carpeta temporal.
            if (!string.IsNullOrWhiteSpace(home))
                return Path.Combine(home, ".local", "share");

            return Path.Combine(Path.GetTempPath(), Carpeta);
        }

        /// XDG_CACHE_HOME si está definida; si no, ~/.cache.
        private static string CacheLinux()
        {
            string xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME") ?? "";
            if (!string.IsNullOrWhiteSpace(xdg)) return xdg;

            // GetEnvironmentVariable can return null, and IsNullOrWhiteSpace accepts that.
            string home = Environment.GetEnvironmentVariable("HOME");
            if (!string.IsNullOrWhiteSpace(home)) return Path.Combine(home, ".cache");

            return Path.Combine(Path.GetTempPath(), Carpeta, "cache");
        }

        private static void Crear(string ruta)
        {
            try { Directory.CreateDirectory(ruta); }
            catch (Exception ex)
            {
                // Wrapped so callers of Preparar handle a single exception type.
                throw new IOException("No se pudo crear el directorio de la aplicacion: " + ruta, ex);
            }
        }

        private static void VerificarEscritura(string ruta)
        {
            string prueba = Path.Combine(ruta, ".escritura");
            try
            {
                // A failure to delete also throws, and is reported as not writable.
                File.WriteAllText(prueba, "ok", Encoding.UTF8);
                File.Delete(prueba);
            }
            catch (Exception ex)
            {
                throw new IOException("El directorio de configuracion existe pero no es escribible: " + ruta, ex);
            }
        }

        /// Raíz de certificados para la verificación TLS.
        /// Vacío si no se encuentra ninguna.
        public static string RootCa
        {
            get
            {
                string[] candidatos =
                {
                    Path.Combine(Binario, "share", "linphone", "rootca.pem"),
                    Path.Combine(Binario, "rootca.pem"),
                };
                foreach (var c in candidatos)
                    if (File.Exists(c)) return c;

                // Windows uses only bundled files. "" means none was found.
                if (!EsLinux) return "";
                // System bundles are tried in order, and the first existing file is used.
                foreach (var c in new[]
                {
                    "/etc/ssl/certs/ca-certificates.crt",
                    "/etc/pki/tls/certs/ca-bundle.crt",
                    "/etc/ssl/ca-bundle.pem",
                    "/etc/ssl/cert.pem",
                })
                    if (File.Exists(c)) return c;
                return "";
            }
        }

        public static string Resumen()
            => "rutas: datos=" + Datos + " config=" + Config + " cache=" + Cache + " plugins=" + Plugins;
    }
}

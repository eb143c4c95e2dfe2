using System;
using TelroRex.Prov;

namespace TelroRex
{
    // ─────────────────────────────────────────────────────────────────────
    //  Novedades de la versión.
    //
    //  El número de versión sale del ensamblado (VersionApp): no se escribe
    //  a mano en ningún lado.
    //
    //  TEXTO: las novedades de ESTA compilación, una línea por punto, con «\n»:
    //  cada «\n» es un salto de línea.
    //
    //  COMPORTAMIENTO: el pop-up aparece una sola vez por versión; la última
    //  versión vista se guarda en el perfil, en «novedades.dat».
    // ─────────────────────────────────────────────────────────────────────
    public static class Novedades
    {
        // Novedades de la versión actual.

        public const string TEXTO =
            "QUIEN ESTA DEL OTRO LADO\n" +
            "Durante la llamada, debajo del candado, ves la bandera del pais, la ciudad, el tipo de linea y la compania del numero (por ejemplo: CDMX · CELULAR · TELCEL, o CORONADO, CA, USA).\n" +
            "\n" +
            "RECONEXION AL DESPERTAR\n" +
            "Si cierras la tapa, suspendes o hibernas el equipo, o cambias de red (otro Wi-Fi, cable o VPN), el telefono vuelve a conectarse solo en segundos, sin tener que cerrarlo y abrirlo. Una llamada en curso no se corta.\n" +
            "\n" +
            "LLAMA DESDE ENLACES\n" +
            "Los numeros en paginas web, correos y documentos (enlaces tel: y sip:) ahora se marcan de inmediato con VALRELIO Phone (click-to-call desde tu CRM). La primera vez, el sistema te pedira elegir VALRELIO Phone para estos enlaces.\n" +
            "\n" +
            "UNA SOLA VENTANA\n" +
            "Si abres el telefono otra vez mientras ya esta activo (o esta en la bandeja), se muestra la ventana existente en lugar de abrir un segundo telefono.\n" +
            "\n" +
            "SI VIENES DE UNA VERSION ANTERIOR A LA 1.4\n" +
            "Tambien llegan: instalacion sin requisitos (.NET incluido), correccion del cierre al abrir, version para Linux, codec G.729, temas de color e inicio automatico con el equipo.";
        // Etiqueta visible de la versión ("1.5", sin la compilación).
        public static string VERSION => VersionApp.Corta;

        // Título de la ventana.
        public static string Titulo => "Novedades de la version " + VERSION;

        // Última versión vista. Vive junto a los demás datos de persistencia
        // (AccountStore.DirectorioBase).
        private static string Ruta
        {
            get
            {
                // Without a configured base directory, this falls back to a fixed folder under the
                // user's roaming application data, so the record still has somewhere to live.
                var dir = string.IsNullOrEmpty(AccountStore.DirectorioBase)
                    ? System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "VALRELIO", "Phone")
                    : AccountStore.DirectorioBase;
                return System.IO.Path.Combine(dir, "novedades.dat");
            }
        }

        //  ¿Hay que mostrar esta versión?
        //   - Primera vez (nunca hubo registro): se siembra el registro con la
        //     versión actual y NO se muestra. No molesta a quien actualiza.
        //   - La versión cambió: se guarda la nueva y se muestra.
        //   - Ya se vio: no se muestra.
        public static bool HayQueMostrar()
        {
            try
            {
                var ruta = Ruta;
                // The first run seeds the record without showing anything, so someone installing
                // for the first time does not get the pop-up.
                if (!System.IO.File.Exists(ruta))
                {
                    MarcarVista();
                    return false;
                }
                string vista = System.IO.File.ReadAllText(ruta).Trim();
                // VERSION is only major.minor, so going from 1.5.2 to 1.5.3 matches and shows
                // nothing. Surrounding whitespace in the file is ignored.
                if (vista == VERSION) return false;
                // The version is recorded before true is returned, so it counts as seen even if
                // the window never opens.
                MarcarVista();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(">>> novedades: " + ex.Message);
                // Any read or write error means not showing, never showing repeatedly.
                return false;
            }
        }

        /// <summary>
        /// Writes only the short version. A failed write is logged and swallowed, so the pop-up can
        /// appear again on the next start.
        /// </summary>
        public static void MarcarVista()
        {
            try
            {
                var ruta = Ruta;
                // Creates the folder on the first write, when neither the folder nor the file
                // exists yet.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ruta)!);
                System.IO.File.WriteAllText(ruta, VERSION);
            }
            catch (Exception ex) { Console.WriteLine(">>> novedades, guardar: " + ex.Message); }
        }
    }
}

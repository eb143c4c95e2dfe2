using System;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace TelroRex;

/// <summary>
/// Actualizador de la app.
///
/// Reglas de cuándo aplicar:
/// - Revisar solo revisa, descarga y deja listo; nunca reinicia por sí solo.
/// - Mientras el teléfono está ocupado NO se reinicia; se aplica cuando queda libre
///   (<c>Ciclo()</c> se llama también al colgar).
/// - Con el teléfono libre aplica en el momento.
/// </summary>
public static class Actualizador
{
    private static UpdateManager? _um;
    private static UpdateInfo? _pendiente;
    private static bool _ocupado;

    /// <summary>
    /// Feed según SO: cada plataforma hace su propia revisión.
    /// </summary>
    private static string FEED => Environment.GetEnvironmentVariable("VALRELIO_UPDATES_URL") is { } feed ? feed : OperatingSystem.IsWindows()
        ? "https://telefonia.example/updates/win/"
        : "https://telefonia.example/updates/linux/";

    /// <summary>Condición para reiniciar a aplicar: devuelve true si NO hay llamada.</summary>
    public static Func<bool>? PuedeReiniciar { get; set; }

    public static string VersionActual
    {
        get
        {
            try
            {
                var um = Manager();
                // Without a Velopack install, as when run from build output, the development text
                // is reported instead of a version.
                if (um is null || !um.IsInstalled) return "sin instalar (desarrollo)";
                return um.CurrentVersion?.ToString() ?? "desconocida";
            }
            catch { return "desconocida"; }
        }
    }

    public static bool HayPendiente => _pendiente is not null;

    private static UpdateManager? Manager()
    {
        if (_um is null)
        {
            // If construction throws, the error is logged and _um stays null, so the next call
            // tries again.
            try { _um = new UpdateManager(FEED); }
            catch (Exception ex) { Console.WriteLine($">>> update: no se pudo crear el manager: {ex.Message}"); }
        }
        return _um;
    }

    /// <summary>Revisa, descarga y deja listo. Nunca reinicia por sí solo.</summary>
    public static async Task Revisar()
    {
        // Re-entry guard: a call arriving while another check is still awaiting returns at once.
        // The finally always clears it, including on early returns and errors.
        if (_ocupado) return;
        _ocupado = true;
        try
        {
            var um = Manager();
            if (um is null) return;
            if (!um.IsInstalled)
            {
                Console.WriteLine(">>> update: app no instalada (desarrollo); no se revisa");
                return;
            }
            // While a package is waiting, no further checks are made until it is applied or
            // discarded.
            if (_pendiente is not null) return; // ya hay uno listo, espera nada más

            var info = await um.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info is null)
            {
                Console.WriteLine(">>> update: sin novedades");
                return;
            }
            Console.WriteLine($">>> update: disponible {info.TargetFullRelease.Version}, descargando...");
            await um.DownloadUpdatesAsync(info).ConfigureAwait(false);
            // Set only after the download finishes; a failed download leaves it null, so the next
            // Ciclo checks again.
            _pendiente = info;
            Console.WriteLine(">>> update: descargado, esperando a que el telefono este libre");
        }
        catch (Exception ex)
        {
            Console.WriteLine($">>> update ERROR: {ex.Message}");
        }
        finally
        {
            _ocupado = false;
        }
    }

    /// <summary>
    /// Aplica si hay pendiente y el teléfono está libre. Al éxito el proceso termina solo
    /// (Velopack relanza la versión nueva). Si está ocupado o sin criterio, se queda para después.
    /// </summary>
    public static void Aplicar()
    {
        if (_pendiente is null) return;
        var cond = PuedeReiniciar;
        if (cond is null)
        {
            Console.WriteLine(">>> update: sin criterio de reinicio; no se aplica");
            return;
        }
        bool libre;
        // A predicate that throws counts as busy, so the update waits instead of restarting
        // mid-call.
        try { libre = cond(); } catch { libre = false; }
        if (!libre)
        {
            Console.WriteLine(">>> update: telefono ocupado, se aplica al colgar");
            return;
        }
        try
        {
            Console.WriteLine(">>> update: aplicando y reiniciando");
            Manager()?.ApplyUpdatesAndRestart(_pendiente);
        }
        catch (Exception ex)
        {
            Console.WriteLine($">>> update ERROR al aplicar: {ex.Message}");
            _pendiente = null; // limpiar para no reintentar en loop el mismo paquete roto
        }
    }

    /// <summary>Revisión periódica + aplicación diferida. Llamar también al colgar.</summary>
    public static async Task Ciclo()
    {
        // The second test re-reads _pendiente because Revisar may have just set it, so an update
        // downloaded in this cycle is applied in the same cycle if the phone is free.
        if (_pendiente is null)
            await Revisar().ConfigureAwait(true);
        if (_pendiente is not null)
            Aplicar();
    }
}

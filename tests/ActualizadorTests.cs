/*
 * Tests the updater against a feed in a local folder. The constructor clears the updater's static
 * state, writes a full 1.6.0 package for the current OS channel plus a releases file that carries
 * its hashes and size, and points the updates URL variable at that folder. Dispose undoes both.
 * Each test runs Velopack, either with a test locator that reports 1.5.0 or with no locator, and
 * then drives Revisar, Aplicar and Ciclo.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using TelroRex;
using Velopack;
using Velopack.Locators;

namespace LanraLor.Tests;

/// <summary>Actualizador con un feed en una carpeta; la app "instalada" la simula el TestVelopackLocator de Velopack.</summary>
public class ActualizadorTests : IDisposable
{
    readonly string _dir = Path.Combine(Entorno.Raiz, "update-" + Guid.NewGuid().ToString("N"));

    public ActualizadorTests()
    {
        Reiniciar();
        Directory.CreateDirectory(Path.Combine(_dir, "paquetes"));
        string feed = Path.Combine(_dir, "feed"), nupkg = Path.Combine(feed, "LanraLor-1.6.0-full.nupkg");
        // The channel picks both the nuspec channel and the releases file name, releases.win.json
        // or releases.linux.json.
        string canal = OperatingSystem.IsWindows() ? "win" : "linux";
        Directory.CreateDirectory(feed);
        using (var zip = ZipFile.Open(nupkg, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("LanraLor.nuspec").Open()))
            w.Write("<package xmlns=\"http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd\"><metadata><id>LanraLor</id>" +
                    $"<version>1.6.0</version><channel>{canal}</channel></metadata></package>");
        // The hashes and size are taken from the bytes just written, so the feed entry matches the
        // package file.
        byte[] bytes = File.ReadAllBytes(nupkg);
        File.WriteAllText(Path.Combine(feed, $"releases.{canal}.json"),
            "{\"Assets\":[{\"PackageId\":\"LanraLor\",\"Version\":\"1.6.0\",\"Type\":\"Full\",\"FileName\":\"LanraLor-1.6.0-full.nupkg\"," +
            $"\"SHA1\":\"{Convert.ToHexString(SHA1.HashData(bytes))}\",\"SHA256\":\"{Convert.ToHexString(SHA256.HashData(bytes))}\",\"Size\":{bytes.Length}}}]}}");
        Environment.SetEnvironmentVariable("VALRELIO_UPDATES_URL", feed);
    }

    public void Dispose()
    {
        Reiniciar();
        Environment.SetEnvironmentVariable("VALRELIO_UPDATES_URL", null);
    }

    /// <summary>Sin manager, sin pendiente y sin locator de Velopack, como al arrancar.</summary>
    static void Reiniciar()
    {
        // These fields are static, so they would carry over between tests. Value-type fields get
        // their default (false for a bool) and reference fields get null.
        foreach (var campo in new[] { "_um", "_pendiente", "_ocupado" })
        {
            var f = typeof(Actualizador).GetField(campo, BindingFlags.NonPublic | BindingFlags.Static)!;
            f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }
        // This clears Velopack's cached locator, so the next VelopackApp.Build().Run() installs
        // the locator that test chooses.
        typeof(VelopackLocator).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        Actualizador.PuedeReiniciar = null;
    }

    [Fact]
    public async Task DescargaLaVersionNuevaYSoloLaAplicaConElTelefonoLibre()
    {
        // The locator reports 1.5.0 as installed, so the feed's 1.6.0 counts as newer and Revisar
        // leaves it pending.
        VelopackApp.Build().SetLocator(new TestVelopackLocator("LanraLor", "1.5.0", Path.Combine(_dir, "paquetes"), null)).Run();
        Assert.Equal("1.5.0", Actualizador.VersionActual);

        await Actualizador.Revisar();
        Assert.True(Actualizador.HayPendiente);
        bool enLlamada = true;
        // While the delegate returns false, Aplicar keeps the update pending instead of
        // restarting.
        Actualizador.PuedeReiniciar = () => !enLlamada;
        Actualizador.Aplicar();
        Assert.True(Actualizador.HayPendiente);

        enLlamada = false;
        await Actualizador.Ciclo();
        Assert.False(Actualizador.HayPendiente);   // el locator de prueba no reinicia: se descarta
    }

    [Fact]
    public async Task EnDesarrolloNoEstaInstaladaYNoSeRevisa()
    {
        // With no locator, the version reads as not installed and Ciclo leaves nothing pending.
        VelopackApp.Build().Run();
        Assert.Equal("sin instalar (desarrollo)", Actualizador.VersionActual);
        await Actualizador.Ciclo();
        Assert.False(Actualizador.HayPendiente);
    }
}

/*
 * Checks that AccountStore writes cuentas.dat encrypted through AlmacenSeguro, that a different
 * key, a flipped bit or a too-short buffer throws CryptographicException, and that a store file
 * that cannot be decrypted reads as empty and is moved aside byte for byte, not overwritten.
 */
using System.Security.Cryptography;
using TelroRex.Crypto;
using TelroRex.Prov;

namespace LanraLor.Tests;

public class CifradoTests
{
    [Fact]
    public void LoQueGuardaAccountStoreSeLeeConLaMismaClave()
    {
        string dir = Entorno.NuevoAlmacen();
        new AccountStore().AgregarCuenta(Entorno.Cuenta("100", "secreto"));

        Assert.DoesNotContain("secreto", File.ReadAllText(Path.Combine(dir, "cuentas.dat")));
        Assert.Equal("secreto", Assert.Single(new AccountStore().LeerCuentas()).Secret);
    }

    [Fact]
    public void OtraClaveOArchivoCorruptoNoDescifranYElAlmacenEmpiezaVacioSinPisarLoGuardado()
    {
        string dir = Entorno.NuevoAlmacen();
        new AccountStore().AgregarCuenta(Entorno.Cuenta("100"));
        byte[] cifrado = File.ReadAllBytes(Path.Combine(dir, "cuentas.dat"));

        // An AlmacenSeguroAes rooted in another folder gives a different key, as a different user
        // would have.
        var otra = new AlmacenSeguroAes(Path.Combine(dir, "otro-usuario"));
        Assert.ThrowsAny<CryptographicException>(() => otra.Desproteger(cifrado));
        // Flipping the lowest bit of the last byte is enough to make decryption fail.
        cifrado[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => AlmacenSeguro.Actual.Desproteger(cifrado));
        Assert.ThrowsAny<CryptographicException>(() => AlmacenSeguro.Actual.Desproteger(new byte[5]));

        File.WriteAllBytes(Path.Combine(dir, "cuentas.dat"), cifrado);
        Assert.Empty(new AccountStore().LeerCuentas());

        // Lo que no se pudo leer no se pisa al guardar: queda aparte, tal cual.
        new AccountStore().AgregarCuenta(Entorno.Cuenta("101"));
        Assert.Equal(cifrado, File.ReadAllBytes(Assert.Single(Directory.GetFiles(dir, "cuentas.dat.ilegible.*"))));
        var mensajes = new MensajesStore();
        mensajes.Agregar("100", "101", "hola", true);
        // Switching to the other key makes mensajes.dat unreadable to the next Agregar; the file
        // moved aside still decrypts with the original key and contains "hola".
        var real = AlmacenSeguro.Actual;
        AlmacenSeguro.Configurar(otra);
        mensajes.Agregar("100", "101", "otro", true);
        string aparte = Assert.Single(Directory.GetFiles(dir, "mensajes.dat.ilegible.*"));
        Assert.Contains("hola", System.Text.Encoding.UTF8.GetString(real.Desproteger(File.ReadAllBytes(aparte))));
    }
}

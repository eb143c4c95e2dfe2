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
    public void OtraClaveOArchivoCorruptoNoDescifranYElAlmacenEmpiezaVacio()
    {
        string dir = Entorno.NuevoAlmacen();
        new AccountStore().AgregarCuenta(Entorno.Cuenta("100"));
        byte[] cifrado = File.ReadAllBytes(Path.Combine(dir, "cuentas.dat"));

        var otra = new AlmacenSeguroAes(Path.Combine(dir, "otro-usuario"));
        Assert.ThrowsAny<CryptographicException>(() => otra.Desproteger(cifrado));
        cifrado[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => AlmacenSeguro.Actual.Desproteger(cifrado));
        Assert.ThrowsAny<CryptographicException>(() => AlmacenSeguro.Actual.Desproteger(new byte[5]));

        File.WriteAllBytes(Path.Combine(dir, "cuentas.dat"), cifrado);
        Assert.Empty(new AccountStore().LeerCuentas());
    }
}

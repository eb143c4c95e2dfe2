/*
 * Tests ClientesApiClient against the in-process Servidor. It walks a full sign-up: email check,
 * email code request and validation, sign-up with missing and then complete data, consent, and
 * lookup by phone. It also checks how failed bodies, non-JSON replies and a lost network become
 * Ok, Code, Error and Motivo, and which content type Constancia sends for each extension.
 */
using System.Text;
using System.Text.Json.Nodes;
using TelroRex.Alta;

namespace LanraLor.Tests;

/// <summary>ClientesApiClient: la alta contra el stand-in y cómo normaliza las respuestas.</summary>
public class AltaTests
{
    public AltaTests() => Servidor.Iniciar();

    [Fact]
    public async Task AltaDeUnClienteNuevoConCorreoVerificado()
    {
        const string email = "nueva@cliente.mx";
        var verificar = await ClientesApiClient.Verificar(email);
        Assert.True(verificar.Ok);
        Assert.False(verificar.Data["existe"]!.GetValue<bool>());

        Assert.True((await ClientesApiClient.OtpEmailSolicitar(email, "Nueva")).Ok);
        var malo = await ClientesApiClient.OtpEmailValidar(email, "000000x");
        Assert.Equal((false, 400, "codigo_invalido"), (malo.Ok, malo.Code, malo.Motivo));
        Assert.True((await ClientesApiClient.OtpEmailValidar(email, Servidor.Codigo(email))).Ok);

        var faltan = await ClientesApiClient.Alta(new JsonObject { ["email"] = email });
        Assert.Equal((400, "faltan_datos"), (faltan.Code, faltan.Motivo));
        var alta = await ClientesApiClient.Alta(new JsonObject { ["name"] = "Nueva SA", ["email"] = email, ["phone"] = "+52 55 7000 0000" });
        Assert.True(alta.Ok);
        int socid = alta.Data["socid"]!.GetValue<int>();
        Assert.True((await ClientesApiClient.Consentimiento(new JsonObject { ["socid"] = socid, ["acepta"] = true })).Ok);
        // A lookup by the phone number without its +52 prefix finds the socid that was just
        // created.
        Assert.Equal(socid, (await ClientesApiClient.Verificar("55 7000 0000")).Data["socid"]!.GetValue<int>());
    }

    /// <summary>
    /// This swaps Servidor's handler for one that writes a fixed status and body; the finally block
    /// below puts the default handler and the network back.
    /// </summary>
    static void Responder(int codigo, string cuerpo) => Servidor.Respuesta = r =>
    {
        r.StatusCode = codigo;
        r.OutputStream.Write(Encoding.UTF8.GetBytes(cuerpo));
        r.Close();
    };

    [Fact]
    public async Task EjecutarNormalizaFallosDelCuerpoRespuestasNoJsonYSinRed()
    {
        try
        {
            // An HTTP 200 whose body has success false still gives Ok false, with Error and Motivo
            // taken from the body.
            Responder(200, "{\"success\":false,\"error\":\"Cliente bloqueado\",\"motivo\":\"bloqueado\"}");
            var r = await ClientesApiClient.Verificar("x");
            Assert.Equal((false, 200, "Cliente bloqueado", "bloqueado"), (r.Ok, r.Code, r.Error, r.Motivo));

            // A non-JSON 502 body gives the generic text "Error 502" and an empty Motivo.
            Responder(502, "<html>Bad Gateway</html>");
            r = await ClientesApiClient.Zonas();
            Assert.Equal((false, 502, "Error 502", ""), (r.Ok, r.Code, r.Error, r.Motivo));

            // With no network, Code is 0 and Motivo is "red".
            Servidor.SinRed(true);
            r = await ClientesApiClient.Paises();
            Assert.Equal((false, 0, "red"), (r.Ok, r.Code, r.Motivo));
            Assert.StartsWith("Sin conexion", r.Error);
        }
        finally { Servidor.Respuesta = null; Servidor.SinRed(false); }
    }

    [Fact]
    public async Task ConstanciaMandaElTipoDeSuExtension()
    {
        var png = await ClientesApiClient.Constancia(new byte[] { 1, 2, 3 }, "constancia.PNG");
        Assert.Equal(("image/png", 3), (png.Data["tipo"]!.GetValue<string>(), png.Data["tamano"]!.GetValue<int>()));
        Assert.Equal("application/pdf", (await ClientesApiClient.Constancia(new byte[1], "c.pdf")).Data["tipo"]!.GetValue<string>());
        var txt = await ClientesApiClient.Constancia(new byte[1], "c.txt");
        Assert.Equal((415, "tipo_no_permitido"), (txt.Code, txt.Motivo));
    }
}

namespace TelroRex.Prov;

/// <summary>
/// Resultado de comprar un DID. <see cref="Codigo"/> 428 indica que falta identificación en el
/// perfil del cliente (<see cref="Faltantes"/>).
/// </summary>
public sealed class ResultadoCompra
{
    public bool Ok { get; set; }
    public int Codigo { get; set; }
    public string Numero { get; set; } = "";
    public double Precio { get; set; }
    public string Moneda { get; set; } = "";
    public double SaldoDespues { get; set; }
    public string ProximoCobro { get; set; } = "";
    public string Mensaje { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so it can be enumerated even when nothing is missing.
    /// </summary>
    public List<CampoFaltante> Faltantes { get; set; } = new();
    public string Destino { get; set; } = "";
    public string Modo { get; set; } = "";

    /// <summary>
    /// Only code 428 counts here; Ok is not consulted.
    /// </summary>
    public bool FaltaIdentificacion => Codigo == 428;
}

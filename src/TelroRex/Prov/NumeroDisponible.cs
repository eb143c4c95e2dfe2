namespace TelroRex.Prov;

/// <summary>Un DID libre para mostrarlo en la compra.</summary>
public sealed class NumeroDisponible
{
    public string Numero { get; set; } = "";
    public string Estado { get; set; } = "";
    public string Ciudad { get; set; } = "";
    /// <summary>
    /// A setup of zero or less drops the setup part from PrecioTexto; N2 uses the current culture's
    /// separators.
    /// </summary>
    public double Setup { get; set; }
    public double Mensual { get; set; }
    public string Moneda { get; set; } = "";
    /// <summary>Precio para la fila: "120.00 MXN/mes" o, si hay alta, "120.00 MXN/mes · alta 100.00".</summary>
    public string PrecioTexto => Setup > 0
        ? $"{Mensual:N2} {Moneda}/mes  ·  alta {Setup:N2}"
        : $"{Mensual:N2} {Moneda}/mes";
}

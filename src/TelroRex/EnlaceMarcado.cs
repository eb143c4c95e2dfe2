using System;
using System.Text;

namespace TelroRex;

/// <summary>
/// Enlaces de marcado tel: / sip: / sips: / callto:.
/// Reconoce el enlace entre los argumentos de línea de comando y extrae de él un número
/// marcable.
/// </summary>
public static class EnlaceMarcado
{
    /// <summary>Esquemas de enlace de marcado soportados.</summary>
    public static readonly string[] Esquemas = { "tel", "sip", "sips", "callto" };

    /// <summary>El número del enlace se marca de inmediato, sin pedir confirmación.</summary>
    public static bool MarcarDirecto => true;

    /// <summary>Primer argumento de línea de comando con pinta de enlace de marcado.</summary>
    public static string? BuscarEnArgumentos(string[]? args)
    {
        if (args is null) return null;
        foreach (var a in args)
            if (EsEnlace(a)) return a.Trim();
        return null;
    }

    /// <summary>¿El texto es un enlace de marcado con esquema soportado?</summary>
    public static bool EsEnlace(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return false;
        var t = texto.Trim();
        var i = t.IndexOf(':');
        // No colon, or a colon in first position, means no scheme. The scheme match ignores case,
        // so "TEL:" is accepted.
        if (i <= 0) return false;
        var esquema = t[..i].ToLowerInvariant();
        return Array.IndexOf(Esquemas, esquema) >= 0;
    }

    /// <summary>
    /// Número del enlace para marcar. Acepta: objetivo plano, identidad estilo usuario@host,
    /// parámetros tras ';', '?' o ',' y porcentaje (%23 = #). Devuelve null si no queda un
    /// número usable.
    /// </summary>
    public static string? Extraer(string? enlace)
    {
        if (!EsEnlace(enlace)) return null;
        var t = enlace!.Trim();
        var cuerpo = t[(t.IndexOf(':') + 1)..];
        // Decoding happens before the cut, so an encoded separator such as %3B or %40 also ends
        // the target.
        try { cuerpo = Uri.UnescapeDataString(cuerpo); } catch { /* basura: lo filtra lo de abajo */ }
        cuerpo = cuerpo.Trim();
        if (cuerpo.StartsWith("//")) cuerpo = cuerpo[2..];
        // Fuera parámetros de la URL (sip:908?subject=, tel:123;param=, tel:5551234,ext) y el
        // host de una identidad (usuario@host); el objetivo va primero.
        var corte = cuerpo.IndexOfAny(new[] { ';', '?', ',' });
        if (corte >= 0) cuerpo = cuerpo[..corte];
        var arroba = cuerpo.IndexOf('@');
        if (arroba >= 0) cuerpo = cuerpo[..arroba];
        cuerpo = cuerpo.Trim().TrimEnd('/');
        if (cuerpo.Length == 0) return null;

        // Ya URL-decodificado el enlace es texto plano; solo se da por bueno un número
        // de marcado real (dígitos y + * # - . ( ) espacio). Lo no marcable se descarta entero.
        foreach (var c in cuerpo)
        {
            var marcable = char.IsDigit(c) || "+*#-.() ".IndexOf(c) >= 0;
            if (!marcable) return null;
        }

        var sb = new StringBuilder();
        // This second pass drops the separators. '+' is kept only as the first kept char, e.g.
        // "tel:+1 (555) 123-4567" gives "+15551234567".
        foreach (var c in cuerpo)
        {
            var marcable = char.IsDigit(c) || c == '*' || c == '#'
                || (c == '+' && sb.Length == 0);
            if (marcable) sb.Append(c);
        }
        var num = sb.ToString();
        // A lone "+" and anything over 32 chars are rejected.
        if (num.Length == 0 || num == "+" || num.Length > 32) return null;
        return num;
    }
}

using System;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Riordino dei byte e delle parole tra i registri Modbus e il valore, secondo l'<see cref="OrdineModbus"/> dichiarato.
/// </summary>
public static class OrdineParole
{
    /// <summary>
    /// I byte così come stanno nei registri Modbus, riordinati secondo l'ordine dichiarato.
    /// </summary>
    public static byte[] DaiRegistri(ReadOnlySpan<byte> registri, OrdineModbus ordine)
    {
        var r = registri.ToArray();
        if (ordine == OrdineModbus.BADC || ordine == OrdineModbus.DCBA) ScambiaByte(r);
        if (ordine == OrdineModbus.CDAB || ordine == OrdineModbus.DCBA) InvertiParole(r);
        return r;
    }

    /// <summary>L'operazione inversa di <see cref="DaiRegistri"/>: il valore si rimette nei registri.</summary>
    public static byte[] NeiRegistri(ReadOnlySpan<byte> valore, OrdineModbus ordine)
    {
        var r = valore.ToArray();
        if (ordine == OrdineModbus.CDAB || ordine == OrdineModbus.DCBA) InvertiParole(r);
        if (ordine == OrdineModbus.BADC || ordine == OrdineModbus.DCBA) ScambiaByte(r);
        return r;
    }

    private static void ScambiaByte(Span<byte> b)
    {
        for (var i = 0; i + 1 < b.Length; i += 2) (b[i], b[i + 1]) = (b[i + 1], b[i]);
    }

    private static void InvertiParole(Span<byte> b)
    {
        var p = b.Length / 2;
        for (var i = 0; i < p / 2; i++)
        {
            var j = p - 1 - i;
            (b[2 * i], b[2 * j]) = (b[2 * j], b[2 * i]);
            (b[2 * i + 1], b[2 * j + 1]) = (b[2 * j + 1], b[2 * i + 1]);
        }
    }
}

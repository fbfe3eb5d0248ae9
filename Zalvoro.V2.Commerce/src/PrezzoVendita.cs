namespace Zalvoro.V2.Commerce;

/// <summary>Il prezzo di vendita di una voce, con la sua scomposizione e il confronto con il prezzo pieno.</summary>
public sealed record PrezzoVendita(VoceListino Voce, int Postazioni, bool Lancio, TrattamentoIva Iva,
    long ImponibileCent, long ImpostaCent, long TotaleCent,
    long ImponibilePienoCent, long ImpostaPienaCent, long TotalePienoCent);

namespace Zalvoro.V2.Scada;

/// <summary>
/// Lo stato di binding, ridotto ai colori della macchina a stati. Un booleano di origine
/// diventa Verde/Rosso solo se il campione è buono e fresco; in ogni altro caso è Grigio,
/// e il perché si legge da PerchéGrigio.
/// </summary>
public static class Colori
{
    public static ColoreStato Booleano(Campione? c, TimeSpan scadeDopo)
    {
        if (c is null || !c.Buono || c.Valore is null) return ColoreStato.Grigio;
        if (c.Eta > scadeDopo) return ColoreStato.Grigio;

        return c.Valore.Trim().ToLowerInvariant() switch
        {
            "1" or "true" or "vero" => ColoreStato.Verde,
            "0" or "false" or "falso" => ColoreStato.Rosso,
            _ => ColoreStato.Grigio
        };
    }

    public static string PerchéGrigio(Campione? c, TimeSpan scadeDopo)
    {
        if (c is null) return "nessun campione";
        if (!c.Buono) return "qualità non buona: la lettura non è riuscita";
        if (c.Valore is null) return "campione senza valore";
        if (c.Eta > scadeDopo) return $"campione scaduto da {(c.Eta - scadeDopo).TotalSeconds:0.#} s";
        return "valore non interpretabile come booleano";
    }
}

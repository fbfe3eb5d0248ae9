using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Scada;

/// <summary>
/// L'esito del calcolo E il motivo. Nel progetto precedente il legame
/// aveva un solo retino: tag mancante, letto completo e «qualità non buona»
/// finivano nello stesso nero, e l'operatore non capiva se controllare il cavo o
/// la rete.
/// </summary>
public sealed record EsitoColore(Stato Stato, string Perche = "");

/// <summary>
/// GLI INGRESSI DEL SEMAFORO — SEPARATI per ruolo.
/// </summary>
public sealed record Ingressi(
    Campione Feedback,
    Campione? Comando = null,
    Campione? Guasto = null,
    bool GuastoCollegato = false);

/// <summary>
/// SEMAFORO CON RETINO — una difesa valore-per-valore, non sistemica.
/// Ogni segnale è giudicato per conto suo: qualità, età e valore.
/// </summary>
public static class Semaforo
{
    public static EsitoColore Calcola(
        ProfiloVisuale profilo, Ingressi i, TimeSpan scadeDopo)
    {
        if (i.Guasto is not null || i.GuastoCollegato)
        {
            var g = Leggi(i.Guasto, scadeDopo);
            if (g is null)
                return new(Stato.Sconosciuto,
                    $"il segnale di guasto non è leggibile: {Perche(i.Guasto, scadeDopo)}");
            if (g.Value) return new(Stato.Guasto, "guasto attivo");
        }

        return profilo switch
        {
            ProfiloVisuale.SpiaDigitale => Spia(i.Feedback, scadeDopo, Stato.Attivo),
            ProfiloVisuale.SpiaDiAllarme => Spia(i.Feedback, scadeDopo, Stato.Guasto),
            _ => Attuatore(i, scadeDopo),
        };
    }

    private static EsitoColore Spia(Campione c, TimeSpan scadeDopo, Stato acceso)
    {
        var v = Leggi(c, scadeDopo);
        return v is null
            ? new(Stato.Sconosciuto, Perche(c, scadeDopo))
            : new(v.Value ? acceso : Stato.Inattivo);
    }

    private static EsitoColore Attuatore(Ingressi i, TimeSpan scadeDopo)
    {
        var fb = Leggi(i.Feedback, scadeDopo);
        var cmd = Leggi(i.Comando, scadeDopo);
        if (fb is null)
        {
            var comePerche = Perche(i.Feedback, scadeDopo);
            return new(Stato.Sconosciuto, cmd == true
                ? $"{comePerche} (comando presente, ma il comando non è un feedback)"
                : comePerche);
        }

        if (fb.Value) return new(cmd == false ? Stato.Transizione : Stato.Attivo,
                                 cmd == false ? "comando caduto, feedback ancora presente" : "");
        return new(cmd == true ? Stato.Transizione : Stato.Inattivo,
                   cmd == true ? "comandato, feedback non ancora presente" : "");
    }

    /// <summary>Il valore, o <c>null</c> se non è leggibile come booleano.</summary>
    private static bool? Leggi(Campione? c, TimeSpan scadeDopo)
    {
        if (c is null || !c.Buono || c.Valore is null) return null;
        if (c.Eta > scadeDopo) return null;

        return c.Valore.Trim().ToLowerInvariant() switch
        {
            "true" or "vero" or "on" or "1" => true,
            "false" or "falso" or "off" or "0" => false,
            _ => null,
        };

        // Prima ≠0 era «attivo» e un intero qualsiasi passava per
        // booleano. Con ProfiloVisuale.SpiaDiAllarme "1" vuol dire GUASTO, e una
        // temperatura o un bilancio a 38 mi rendevano la pagina del rosso: accostato
        // a un segnale di guasto l'intero è smascherato dal backend, qui no. Un
        // segnale può essere bool o intero, non entrambi.
    }

    /// <summary>
    /// Il motivo, secondo lo stesso giudizio di <see cref="Leggi"/>.
    /// </summary>
    public static string Perche(Campione? c, TimeSpan scadeDopo)
    {
        if (c is null) return "nessun campione";
        if (!c.Buono) return "qualità non buona: la lettura non è riuscita";
        if (c.Valore is null) return "campione senza valore";
        if (c.Eta > scadeDopo)
            return $"campione scaduto da {(c.Eta - scadeDopo).TotalSeconds:0.#} s";
        return $"valore «{c.Valore}» non interpretabile come booleano";
    }

    /// <summary>
    /// ISA-101. Solo il colore: forma e testo li aggiunge il chiamante,
    /// così nessun canale diventa mai l'unico depositario del significato (daltonici).
    /// </summary>
    public static string Colore(Stato s) => s switch
    {
        Stato.Attivo => "verde",
        Stato.Inattivo => "neutro",
        Stato.Transizione => "ambra",
        Stato.Guasto => "rosso",
        _ => "grigio",
    };
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalvoro.V2.Tools;

/// <summary>Il contratto dei ponti di Zalvoro: le 11 operazioni READ-ONLY + locale ammesse
/// e le parole dell'azione fisica vietata.</summary>
public static class ContrattoPonte
{
    /// <summary>Le uniche 11 operazioni che un ponte di Zalvoro fa. Tutte READ-ONLY + LOCALE.</summary>
    public static readonly IReadOnlyList<string> Operazioni =
        [ "sessioni", "apri", "chiudi", "dispositivi", "unita", "variabili", "compila", "esporta", "importa", "salva", "archivia" ];

    /// <summary>Parole dell'AZIONE FISICA vietata (trasferire/andare online/cambiare modo/scrivere/forzare/attivare).
    /// Match come SOTTOSTRINGA dopo la conversione in minuscolo.</summary>
    public static readonly IReadOnlyList<string> ParoleVietate =
        [ "download", "scarica", "trasferisc", "transfer", "upload", "login", "online", "logout",
          "run", "start", "stop", "remote", "modo", "mode",
          "scrivitag", "scrivi_tag", "writetag", "write_tag", "setvalue",
          "forza", "force", "sblocca", "unprotect", "unlock", "activate", "attiva", "boot", "restart", "riavvia", "reset" ];

    /// <summary>Vero se il nome contiene una parola dell'azione fisica vietata (match per SOTTOSTRINGA dopo la conversione in minuscolo).</summary>
    public static bool SaDiControllore(string nome)
    {
        string n = (nome ?? "").ToLowerInvariant();
        return ParoleVietate.Any(p => n.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>Vera sse l'operazione e' fra le 11 ammesse del contratto. Match per EGUAGLIANZA dopo
    /// trim+lowercase.</summary>
    public static bool Ammessa(string operazione)
        => Operazioni.Contains((operazione ?? "").Trim().ToLowerInvariant(), StringComparer.Ordinal);

    /// <summary>Se l'operazione non e' fra le 11 ammesse, rifiuta con InvalidOperationException,
    /// distinguendo l'azione fisica vietata dall'operazione sconosciuta al contratto.</summary>
    public static void Controlla(string operazione)
    {
        if (Ammessa(operazione)) return;
        throw new InvalidOperationException(SaDiControllore(operazione)
            ? $"Operazione «{operazione}» rifiutata: nessun ponte di Zalvoro trasferisce, va online, cambia modo o scrive nel controllore. Non e' una porta chiusa a chiave, e' una porta che non c'e'."
            : $"Operazione «{operazione}» sconosciuta al contratto dei ponti. Ammesse: {string.Join(", ", Operazioni)}.");
    }
}

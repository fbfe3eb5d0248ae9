using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Verifica che la fonte citata da un fatto esista davvero, per il tipo dichiarato.
///
/// Per il documento si accetta il <b>nome del file</b> oppure <b>l'identificativo del documento</b>
/// — nient'altro: un'impronta e la parola generica «documento» non sono un riferimento, e
/// accettarle renderebbe la registrazione dei fatti un passaggio a vuoto.
/// </summary>
public sealed class RisolutoreFonti : IRisolutoreFonti
{
    private readonly IDocumentStore documenti;
    private readonly ZalvoroStore store;

    public RisolutoreFonti(IDocumentStore documenti, ZalvoroStore store)
    {
        this.documenti = documenti;
        this.store = store;
    }

    public EsitoFonte Risolvi(string progettoId, SourceKind tipo, string riferimento, string revisione)
    {
        if (string.IsNullOrWhiteSpace(riferimento))
            return new EsitoFonte(false, "Il riferimento della fonte è vuoto: senza, il fatto non è verificabile.", "", null);

        if (!Fonti.Risolvibile(tipo))
            // Niente da verificare su disco, e lo diciamo invece di inventare un controllo.
            return new EsitoFonte(true, "", Fonti.PercheNonSiRisolve(tipo), null);

        return tipo switch
        {
            SourceKind.Document or SourceKind.SourceCode
                => Documento(progettoId, riferimento, revisione),
            SourceKind.ToolResult => Chiamata(riferimento),
            SourceKind.LiveSample => Campione(riferimento),
            _ => new EsitoFonte(false, $"Tipo di fonte non risolvibile: {tipo}.", "", null),
        };
    }

    // ----------------------------------------------------------------

    private EsitoFonte Documento(string progettoId, string riferimento, string revisione)
    {
        IReadOnlyList<PlantDocument> del_progetto = documenti.ForProject(progettoId);
        if (del_progetto.Count == 0)
            return new EsitoFonte(false,
                "Questo progetto non ha nessun documento importato: un fatto non può citarne uno. " +
                "Importa il documento, oppure registra il fatto come dichiarazione dell'utente.",
                "", null);

        // Corrispondenza sull'identificativo del documento: è il caso normale.
        PlantDocument[] per_id = del_progetto.Where(d => Cita(riferimento, d.DocumentId)).ToArray();

        // Oppure sul nome del file — la via che verifica anche chi il documento l'ha visto solo nel percorso.
        PlantDocument[] corrispondenti = per_id;
        if (corrispondenti.Length == 0)
        {
            var per_nome = del_progetto
                .Select(d => new
                {
                    Documento = d,
                    Precisione = new[] { d.FileName, d.RelativePath, d.SourcePath ?? "" }
                        .Where(n => Cita(riferimento, n))
                        .Select(n => n.Length)
                        .DefaultIfEmpty(0)
                        .Max(),
                })
                .Where(d => d.Precisione > 0)
                .ToArray();

            if (per_nome.Length > 0)
            {
                int massimo = per_nome.Max(d => d.Precisione);
                corrispondenti = per_nome.Where(d => d.Precisione == massimo).Select(d => d.Documento).ToArray();
            }
        }

        if (corrispondenti.Length > 1)
            return new EsitoFonte(false,
                $"Riferimento ambiguo: «{riferimento}» corrisponde a più documenti correnti. " +
                $"Cita l'identificativo esatto del documento: {string.Join("; ", corrispondenti.Select(d => $"{d.DocumentId} — {d.FileName}, revisione {d.Revision}"))}.",
                "", null);

        PlantDocument documento = corrispondenti.SingleOrDefault();
        if (documento is null)
            return new EsitoFonte(false,
                $"Nessun documento di questo progetto corrisponde a «{riferimento}». " +
                $"Documenti importati: {string.Join(", ", del_progetto.Take(12).Select(d => d.FileName))}" +
                $"{(del_progetto.Count > 12 ? $" e altri {del_progetto.Count - 12}" : "")}.",
                "", null);

        // Se chi cita dichiara una revisione, deve essere quella in archivio. Altrimenti un fatto
        // resterebbe ancorato a un piano che il documento non rappresenta più.
        if (!string.IsNullOrWhiteSpace(revisione) && !string.Equals(revisione.Trim(), documento.Revision, StringComparison.OrdinalIgnoreCase))
            return new EsitoFonte(false,
                $"Il documento «{documento.FileName}» in archivio è alla revisione «{documento.Revision}», " +
                $"non «{revisione}». Importa quella revisione, oppure cita quella che c'è.",
                "", null);

        return new EsitoFonte(true, "", $"{documento.FileName} (revisione {documento.Revision}, importato il {documento.ImportedAt:d})", documento.Sha256);
    }

    /// <summary>
    /// Vero se il riferimento cita <paramref name="nome"/> come nome file: uguaglianza, oppure i
    /// caratteri intorno separati da un carattere che in un percorso non compare mai in un nome file.
    /// Senza questo confronto, un documento chiamato «v2» verrebbe citato appena compare «v22»,
    /// e un fatto finirebbe ancorato a un file che non c'entra.
    /// </summary>
    private static bool Cita(string riferimento, string nome)
    {
        if (nome.Length == 0) return false;

        string n = nome.Replace('\\', '/');
        string r = riferimento.Replace('\\', '/');
        for (int i = 0; i <= r.Length - n.Length; i++)
        {
            int j = r.IndexOf(n, i, StringComparison.OrdinalIgnoreCase);
            if (j < 0) return false;
            int fine = j + n.Length;
            bool prima = j == 0 || !CarattereDiPercorso(r[j - 1]);
            bool dopo = fine == r.Length || !CarattereDiPercorso(r[fine])
                                          || (r[fine] == '.' && (fine + 1 == r.Length || char.IsWhiteSpace(r[fine + 1])));
            if (prima && dopo) return true;
            i = j;
        }
        return false;
    }

    private static bool CarattereDiPercorso(char c) =>
        char.IsLetterOrDigit(c) || c is '-' or '.' or '/' or '\\' or '_';

    private EsitoFonte Chiamata(string riferimento)
    {
        ZalvoroStore.ToolCallRow? chiamata = store.TrovaChiamata(riferimento.Trim());
        if (chiamata is null)
            return new EsitoFonte(false,
                $"Nessuna chiamata a strumento con identificativo «{riferimento}» risulta nel registro. " +
                "Un esito di strumento si cita con l'identificativo della chiamata che l'ha prodotto.",
                "", null);

        if (chiamata.Status != "Completed")
            return new EsitoFonte(false,
                $"La chiamata «{riferimento}» risulta «{chiamata.Status}», non conclusa: " +
                "non ha prodotto un esito su cui si possa fondare un fatto.",
                "", null);

        return new EsitoFonte(true, "", $"{chiamata.ToolName} ({riferimento})", null);
    }

    /// <summary>
    /// Oggi non c'è un registro dei campioni letti dal PLC per identificativo, e inventarne uno
    /// qui significherebbe poter citare una lettura che non è mai avvenuta. Finché lo strumento
    /// non registra i campioni come suoi esiti, la fonte resta da verificare a mano — e lo si dice.
    /// </summary>
    private EsitoFonte Campione(string riferimento)
    {
        return new EsitoFonte(false,
            "I campioni dal campo non sono ancora risolvibili per identificativo in questa versione: " +
            "un valore letto dal PLC va registrato come esito dello strumento che l'ha letto " +
            "(tipo_fonte = ToolResult, con l'identificativo della chiamata), così resta verificabile.",
            "", null);
    }
}

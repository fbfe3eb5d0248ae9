/*
 * Builds a preview of a panel page that can be serialised to JSON. Each page object is matched to
 * its symbol and its label is resolved in the requested language. Each port binding is turned into
 * a tag, a sample from an IFonteCampioni and a derived state with its colour. Problems are
 * gathered as warning strings rather than thrown, so one bad object never stops the page.
 * CampioniSimulati is a sample source that derives every sample from a hash of the tag name.
 */
using System.Globalization;
using System.Text.Json;

namespace Zalvoro.V2.Scada;

/// <summary>
/// L'anteprima di una pagina del pannello: ogni oggetto reso con i valori delle sue porte,
/// gli avvisi raccolti durante la costruzione e i tag in simulazione dichiarati come tali.
/// </summary>
public sealed record DocumentoAnteprima(
    string ProjectId,
    string PageId,
    string Pagina,
    int Larghezza,
    int Altezza,
    string Lingua,
    bool Simulato,
    IReadOnlyList<OggettoReso> Oggetti,
    IReadOnlyList<string> Avvisi)
{
    /// <summary>
    /// Output is compact, and null properties are always written, so a hidden value appears as null
    /// instead of vanishing from the JSON.
    /// </summary>
    public static readonly JsonSerializerOptions Opzioni = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Opzioni);
}

/// <summary>
/// I campioni della sessione di anteprima: deterministici nel nome del tag, con campioni
/// mancanti, scaduti e di qualità cattiva, così i casi limite si vedono di continuo e non
/// soltanto alle prove dal vivo.
/// </summary>
public sealed class CampioniSimulati : IFonteCampioni
{
    private readonly TimeSpan _invecchia;

    public CampioniSimulati(TimeSpan? invecchia = null)
    {
        // Without an argument, every non-stale sample reports an age of one second.
        _invecchia = invecchia ?? TimeSpan.FromSeconds(1);
    }

    public bool Simulata => true;

    public Campione? Per(Tag tag)
    {
        // The hash picks each case in order: divisible by 7 gives no sample, by 5 a sample aged
        // three times the tag's expiry, by 11 bad quality. For example, h = 123456 hits none of
        // these, so a numeric tag reads 456 / 10 = "45.6".
        int h = Seme(tag.Nome);
        if (h % 7 == 0)
            return null;
        TimeSpan eta = h % 5 == 0 ? TimeSpan.FromMilliseconds(tag.ScadutoDopoMs * 3) : _invecchia;
        string valore = Validazione.Booleano(tag.Tipo)
            ? (h % 2 == 0 ? "1" : "0")
            : Validazione.Numerico(tag.Tipo)
                ? (h % 1000 / 10.0).ToString("0.0", CultureInfo.InvariantCulture)
                : "—";
        return new Campione(valore, h % 11 != 0, eta);
    }

    private static int Seme(string s)
    {
        // This is a 31-based polynomial seeded with 17 that wraps on overflow. It gives the same
        // value on every run, unlike string.GetHashCode.
        unchecked
        {
            int r = 17;
            foreach (char c in s)
                r = r * 31 + c;
            return Math.Abs(r);
        }
    }
}

public static class Anteprima
{
    /// <summary>
    /// Il pannello com'è: i tag con i nomi del disegno, ciascun bit ricalcolato.
    /// Le anomalie — simbolo sconosciuto, testo mancante, porta obbligatoria scollegata,
    /// tag che non esiste più — vengono raccolte negli avvisi.
    /// </summary>
    public static DocumentoAnteprima Costruisci(
        string projectId,
        Pagina pagina,
        IReadOnlyList<OggettoPagina> oggetti,
        Func<string, IReadOnlyList<Legame>> legamiDi,
        Func<string, Tag?> tagPerId,
        Func<string, string, string?> testo,
        string lingua,
        IFonteCampioni campioni)
    {
        var avvisi = new List<string>();
        var resi = new List<OggettoReso>();
        foreach (OggettoPagina o in oggetti)
        {
            Simbolo? simbolo = Simboli.Trova(o.Genere);
            if (simbolo is null)
            {
                // An unknown symbol skips the whole object, including its bindings and
                // mandatory-port checks.
                avvisi.Add($"L'oggetto {o.ObjectId} usa un simbolo sconosciuto '{o.Genere}': non è stato disegnato.");
                continue;
            }
            string? etichetta = testo(o.EtichettaChiave, lingua);
            if (etichetta is null)
                avvisi.Add($"Manca il testo '{o.EtichettaChiave}' in {lingua}: nel sinottico si vedrebbe uno spazio vuoto.");
            IReadOnlyList<Legame> legami = legamiDi(o.ObjectId);
            // The first mandatory boolean port is the main one, and only it receives the command
            // and fault inputs. It is null when the symbol declares no such port.
            string? portaBooleana = simbolo.Porte.FirstOrDefault(p => p.Obbligatoria && p.Attesa == TipoPorta.Booleana)?.Nome;
            Campione? comando = Legato("comando");
            Campione? guasto = Legato("guasto");
            // This distinguishes a fault port that is bound but has no sample from one that is not
            // bound at all.
            bool guastoCollegato = legami.Any(x => string.Equals(x.Porta, "guasto", StringComparison.OrdinalIgnoreCase));
            var valori = new List<ValorePorta>();
            foreach (Legame l in legami)
            {
                Tag? t = tagPerId(l.TagId);
                if (t is null)
                {
                    avvisi.Add($"La porta '{l.Porta}' di {o.ObjectId} punta a un tag che non esiste più.");
                    continue;
                }
                Campione? c = campioni.Per(t);
                var scadenza = TimeSpan.FromMilliseconds(t.ScadutoDopoMs);
                Porta? dichiarata = simbolo.Porta(l.Porta);
                // A port the symbol does not declare counts as non-boolean.
                bool booleana = dichiarata?.Attesa == TipoPorta.Booleana;
                bool principale = string.Equals(l.Porta, portaBooleana, StringComparison.OrdinalIgnoreCase);
                ProfiloVisuale profilo = principale ? simbolo.Profilo
                    : string.Equals(l.Porta, "guasto", StringComparison.OrdinalIgnoreCase) ? ProfiloVisuale.SpiaDiAllarme
                    : ProfiloVisuale.SpiaDigitale;
                var ingressi = principale
                    ? new Ingressi(c, comando, guasto, guastoCollegato)
                    : new Ingressi(c, null, null, false);
                // A non-boolean port is Sconosciuto when its sample is missing, bad, valueless or
                // older than the expiry. For example, ScadutoDopoMs 1000 with an age of 1.2 s
                // gives Sconosciuto; otherwise the port is Inattivo.
                EsitoColore esito = booleana
                    ? Semaforo.Calcola(profilo, ingressi, scadenza)
                    : c is null || !c.Buono || c.Valore is null || c.Eta > scadenza
                        ? new EsitoColore(Stato.Sconosciuto, Semaforo.Perche(c, scadenza))
                        : new EsitoColore(Stato.Inattivo);
                valori.Add(new ValorePorta(
                    l.Porta,
                    t.Nome,
                    t.Tipo,
                    esito.Stato == Stato.Sconosciuto ? null : c?.Valore,
                    t.Unita,
                    esito.Stato,
                    Semaforo.Colore(esito.Stato),
                    esito.Perche.Length > 0 ? esito.Perche : null,
                    campioni.Simulata || t.Origine == OrigineTag.Simulata,
                    Math.Round((c?.Eta ?? TimeSpan.Zero).TotalSeconds, 2)));
            }
            foreach (Porta porta in simbolo.Porte.Where(p => p.Obbligatoria))
            {
                if (valori.All(v => !string.Equals(v.Porta, porta.Nome, StringComparison.OrdinalIgnoreCase)))
                    avvisi.Add($"{o.Genere} {o.ObjectId}: la porta obbligatoria '{porta.Nome}' non è collegata.");
            }
            // A missing label is shown as its key in angle brackets and flagged, so the gap
            // remains visible.
            resi.Add(new OggettoReso(o.ObjectId, o.Genere, o.X, o.Y, o.Larghezza, o.Altezza,
                etichetta ?? "⟨" + o.EtichettaChiave + "⟩", o.EtichettaChiave, etichetta is null, valori));

            // Returns the sample of the first binding whose port name matches case-insensitively.
            // It is null when there is no binding or its tag no longer exists.
            Campione? Legato(string nomePorta)
            {
                Legame? x = legami.FirstOrDefault(z => string.Equals(z.Porta, nomePorta, StringComparison.OrdinalIgnoreCase));
                return x is null ? null : tagPerId(x.TagId) is { } tg ? campioni.Per(tg) : null;
            }
        }
        return new DocumentoAnteprima(projectId, pagina.PageId, pagina.Nome, pagina.Larghezza, pagina.Altezza,
            lingua, campioni.Simulata, resi, avvisi);
    }
}

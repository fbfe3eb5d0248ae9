using System.Text.Json;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il pezzo di <see cref="RichiestaDellaProva"/> che chiama il terminale (005 Chat, /prova) e il
/// servizio (013, /api/licenza/prova): chiedere la prova al portale e caricarne la licenza.
/// La classe non è partial, quindi il membro mancante sta qui come membro statico d'estensione:
/// si chiama <c>RichiestaDellaProva.AttivaAsync(...)</c> come gli altri.
/// </summary>
public static class RichiestaDellaProvaPerTerminale
{
    extension(RichiestaDellaProva)
    {
        /// <summary>
        /// Chiede la prova con il codice macchina e il nome di questa postazione, poi carica il file di
        /// licenza che il portale manda: la licenza passa la stessa verifica di ogni altra. Il portale
        /// che non risponde, o la risposta che non arriva, tornano come esito con il loro messaggio.
        /// </summary>
        public static async Task<EsitoRichiestaProva> AttivaAsync(Workbench w, RichiestaDellaProva.Invio invio,
            string portale, CancellationToken ct)
        {
            var stato = w.Licenza.Guarda();
            RispostaDelPortale risposta;
            try { risposta = await invio(stato.CodiceMacchina, Environment.MachineName, ct); }
            catch (HttpRequestException e) when (RichiestaDellaProva.NonPartita(e))
            {
                return new EsitoRichiestaProva(503, MessaggiDelCancello.NonPartita(portale, e.GetBaseException().Message), "rete");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                return new EsitoRichiestaProva(504, MessaggiDelCancello.EsitoIncerto(portale), "incerto");
            }
            if (risposta.Stato != 200)
                return new EsitoRichiestaProva(risposta.Stato, risposta.Errore, Campo(risposta.Corpo, "caso") ?? "");
            if (Campo(risposta.Corpo, "file") is not { Length: > 0 } file)
                return new EsitoRichiestaProva(502, "Il portale ha risposto senza il file della licenza di prova.", "risposta");
            var (caricata, inUso) = w.Licenza.Carica(file);
            if (!caricata.Vale)
                return new EsitoRichiestaProva(409, caricata.Esito.Motivo, caricata.Caso, caricata, inUso);
            return new EsitoRichiestaProva(200, Campo(risposta.Corpo, "messaggio") ?? "", "", caricata, inUso);
        }
    }

    private static string? Campo(string json, string nome)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(nome, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}

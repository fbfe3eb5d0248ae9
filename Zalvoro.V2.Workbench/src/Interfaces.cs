/*
 * Contracts for a licence portal client (returning RispostaDelPortale), consent and file-rendering
 * modes, and a stored knowledge subscription that can be read, written or cleared when Disponibile
 * holds.
 */
namespace Zalvoro.V2.Local;

using Zalvoro.V2.Core;

public interface IPortaleDellaProva
{
    string Indirizzo { get; }
    Task<RispostaDelPortale> OraAsync(string licenza, string nonce, CancellationToken ct);
    Task<RispostaDelPortale> LegaAsync(string licenza, string improntaProgetto, CancellationToken ct);
}

public enum ModalitaAssenso { Manuale, ModificheAiFile, Auto, Tutto, Officina }

public enum ResaDelFile { Nessuna, Immagine, Pdf, Testo }

public interface IArchivioAdesione
{
    bool Disponibile { get; }
    AdesioneConoscenza? Leggi();
    void Scrivi(AdesioneConoscenza adesione);
    void Cancella();
}

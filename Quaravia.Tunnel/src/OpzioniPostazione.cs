using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaravia.Tunnel;

/// <summary>
/// Opzioni di una postazione: cosa apre sulla postazione e, in rete altrui, chi
/// ospita e quale porta ascoltare. I tempi restano perché un test non ci metta minuti.
/// </summary>
public sealed record OpzioniPostazione(
    string NomePostazione,
    string Tecnico,
    IReadOnlyList<Bersaglio> Bersagli,
    TimeSpan Durata)
{
    public OpzioniRete? Rete { get; init; }

    /// <summary>Il modo d'uscita: «flussi», o «rete» con la porta e gli ospiti.</summary>
    public string Modo => Rete is null ? "flussi" : "rete";

    public TimeSpan AttesaStretta { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan AttesaConsenso { get; init; } = TimeSpan.FromMinutes(5);
    public int MassimoFlussi { get; init; } = 32;
    public TimeSpan AttesaCollegamento { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan AttesaScrittura { get; init; } = TimeSpan.FromSeconds(30);
    public int MassimoRifiuti { get; init; } = 100;

    /// <summary>Se la postazione annuncia una verifica al server, prima del consenso.</summary>
    public bool IdentitaAnnunciata { get; init; } = false;
    public string Ingresso { get; init; } = "con il codice di questa postazione";
    public TimeSpan AttesaIdentita { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Come si fa riconoscere sul legame archiviato in cassaforte.</summary>
    public string IdPostazione { get; init; } = "sportello-con-codice";

    /// <summary>Le classi che all'aggancio si evitano la conferma.</summary>
    public Func<IdentitaVerificata, string, DecisioneSenzaConferma>? SenzaConferma { get; init; }

    /// <summary>L'abbinamento da mandare prima del consenso.</summary>
    public Func<AbbinamentoPostazione>? Abbinamento { get; init; }

    /// <summary>Dice che l'abbinamento è partito.</summary>
    public Action<AbbinamentoPostazione>? AbbinamentoInviato { get; init; }

    /// <summary>Firma una prova di possesso con la chiave di questa postazione.</summary>
    public Func<byte[], string>? FirmaPostazione { get; init; }
}

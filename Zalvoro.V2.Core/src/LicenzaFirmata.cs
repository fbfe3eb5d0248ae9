using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvoro.V2.Core;

/// <summary>L'ora che il portale firma per questa postazione.</summary>
/// <remarks>
/// La risposta del portale porta il <b>nonce</b> della richiesta: chi ha risposto vecchio
/// non risponde a nessuna. Ha la propria intestazione, per lo stesso motivo della prova e
/// delle edizioni: una firma non si confonde con un'altra.
/// </remarks>
public sealed record OraFirmata(
    DateTimeOffset Ora,
    string LicenzaId,
    string Impronta,
    string Nonce,
    string Stato,
    DateTimeOffset? StatoIl = null)
{
    /// <summary>Gli stati della licenza che la risposta può portare.</summary>
    public const string Attiva = "attiva";
    public const string Revocata = "revocata";
    public const string Annullata = "annullata";
}

/// <summary>Risposta del portale alla domanda «che ore sono qui».</summary>
public sealed record EsitoOraFirmata(bool Valida, string Motivo, OraFirmata? Ora = null)
{
    public static EsitoOraFirmata No(string motivo) => new(false, motivo);
}

/// <summary>
/// Il risultato della lettura della firma.
/// </summary>
public sealed record EsitoLicenzaFirmata(bool Valida, string Motivo, CorpoLicenza? Corpo = null)
{
    public static EsitoLicenzaFirmata No(string motivo) => new(false, motivo);
}

/// <summary>
/// Licenza firmata in ECDSA P-256.
///
/// <b>Perché una firma e non un numero nel database.</b> La licenza si crea solo con la
/// chiave di firma, che resta sul portale e non viaggia mai, ma si legge a chiunque abbia
/// la chiave pubblica.
///
/// <b>Perché un pezzo vero di crittografia e non un «segreto + hash».</b> Con un segreto
/// condiviso chi deve crederci può anche forgiarla. La chiave di verifica, con ECDSA, non
/// serve a firmare: chi ce l'ha non può creare licenze, solo leggerle.
///
/// <b>Il formato:</b> <c>base64url(json).base64url(firma)</c>.
/// </summary>
public static partial class LicenzaFirmata
{
    public const string Algoritmo = "ECDSA-P256-SHA256";

    /// <summary>
    /// L'intestazione dell'ora firmata, che fuori dal testo prefissato non è un'ora.
    /// </summary>
    /// <remarks>
    /// Una firma non dice di che cosa sia fatta, solo che è fatta da chi ha la chiave: per
    /// questo ogni testo firmato porta la sua intestazione, e la firma è sui byte di testa e
    /// corpo uniti insieme. Senza, il testo dell'ora potrebbe essere letto come una licenza.
    /// </remarks>
    public const string IntestazioneOra = "zalvoro-ora-v1";

    /// <summary>
    /// L'intestazione della licenza di prova, che fuori dal testo prefissato non è una prova.
    /// </summary>
    public const string IntestazioneProva = "zalvoro-prova-v1";

    /// <summary>
    /// L'intestazione della licenza dell'edizione touch, che fuori dal testo prefissato non è una.
    /// </summary>
    /// <remarks>
    /// L'edizione e i limiti non stanno in questa intestazione ma nel corpo
    /// (<see cref="CorpoLicenza.Edizione"/>, <see cref="CorpoLicenza.LimitePlc"/>,
    /// <see cref="CorpoLicenza.LimiteTag"/>).
    /// </remarks>
    public const string IntestazioneTouch = "quaravia-touch-v1";

    /// <summary>
    /// L'intestazione della licenza della scatola di teleassistenza, che fuori dal testo
    /// prefissato non è una.
    /// </summary>
    public const string IntestazioneScatola = "quaravia-scatola-v1";

    public static string Firma(CorpoLicenza corpo, string chiavePrivataPem)
    {
        var json = JsonSerializer.Serialize(corpo, Forma);
        // L'intestazione sta prima del corpo, non dentro al JSON.
        var prefisso = corpo.Prova ? IntestazioneProva
            : corpo.Touch ? IntestazioneTouch
            : corpo.Scatola ? IntestazioneScatola
            : null;
        return FirmaByte(Encoding.UTF8.GetBytes(prefisso is null ? json : prefisso + "\n" + json), chiavePrivataPem);
    }

    /// <summary>
    /// L'ora che il portale firma per questa postazione.
    /// </summary>
    /// <remarks>
    /// Fuori dalla <see cref="Firma"/> della licenza, perché la sua forma è un'altra: non ha i
    /// limiti, non ha la scadenza.
    /// </remarks>
    public static string FirmaOra(OraFirmata ora, string chiavePrivataPem)
        => FirmaByte(
            Encoding.UTF8.GetBytes(IntestazioneOra + "\n" + JsonSerializer.Serialize(ora, Forma)),
            chiavePrivataPem);

    private static string FirmaByte(byte[] dati, string chiavePrivataPem)
    {
        if (string.IsNullOrWhiteSpace(chiavePrivataPem))
            throw new InvalidOperationException(
                "Nessuna chiave di firma configurata su questo server: non emetto una licenza " +
                "non firmata. Una licenza senza firma non prova niente, e sarebbe indistinguibile " +
                "da una scritta a mano nel database. Imposta la chiave privata nell'ambiente del " +
                "servizio.");

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(Pem(chiavePrivataPem).AsSpan());
        var firma = ecdsa.SignData(dati, HashAlgorithmName.SHA256);
        return Base64Url(dati) + "." + Base64Url(firma);
    }

    /// <summary>
    /// Controlla la firma e rende il contenuto.
    /// </summary>
    /// <remarks>
    /// Non controlla la scadenza né l'impronta: quelle le guarda <see cref="Verifica"/>.
    ///
    /// Controlla invece che l'intestazione corrisponda alla forma del corpo: prova, touch e
    /// scatola hanno ciascuna la propria, e una licenza letta come un'altra forma non si usa.
    /// </remarks>
    public static EsitoLicenzaFirmata Leggi(string testo, string chiavePubblicaPem)
    {
        var (dati, errore) = DatiFirmati(testo, chiavePubblicaPem);
        if (dati is null) return EsitoLicenzaFirmata.No(errore);

        // Quattro forme: la licenza senza intestazione, e prova, touch e scatola ciascuna con
        // la propria.
        var prova = Encoding.UTF8.GetBytes(IntestazioneProva + "\n");
        var touch = Encoding.UTF8.GetBytes(IntestazioneTouch + "\n");
        var scatola = Encoding.UTF8.GetBytes(IntestazioneScatola + "\n");
        var eProva = dati.AsSpan().StartsWith(prova);
        var eTouch = dati.AsSpan().StartsWith(touch);
        var eScatola = dati.AsSpan().StartsWith(scatola);
        var json = eProva ? dati[prova.Length..] : eTouch ? dati[touch.Length..] : eScatola ? dati[scatola.Length..] : dati;

        CorpoLicenza? corpo;
        try { corpo = JsonSerializer.Deserialize<CorpoLicenza>(json, Forma); }
        catch (Exception)
        {
            return EsitoLicenzaFirmata.No("la licenza è firmata ma il contenuto non si legge");
        }
        if (corpo == null) return EsitoLicenzaFirmata.No("la licenza è firmata ma vuota");

        if (eProva != corpo.Prova)
            return EsitoLicenzaFirmata.No(corpo.Prova
                ? "questa prova non è nella forma che il portale emette: non la uso"
                : "la licenza è firmata ma il contenuto non si legge");

        // Un'edizione che questa versione non conosce non si legge come standard.
        if (corpo.Edizione is not null && !corpo.Touch && !corpo.Scatola)
            return EsitoLicenzaFirmata.No(
                $"questa licenza è dell'edizione «{corpo.Edizione}», che questa versione non " +
                "conosce: non la uso");

        // Una licenza touch senza la propria intestazione, o l'intestazione touch su altro,
        // non è una forma che il portale emetta.
        if (eTouch != corpo.Touch)
            return EsitoLicenzaFirmata.No(corpo.Touch
                ? "questa licenza touch non è nella forma che il portale emette: non la uso"
                : "la licenza è firmata ma il contenuto non si legge");

        // Stessa cosa per la scatola.
        if (eScatola != corpo.Scatola)
            return EsitoLicenzaFirmata.No(corpo.Scatola
                ? "questa licenza della scatola di teleassistenza non è nella forma che il portale emette: non la uso"
                : "la licenza è firmata ma il contenuto non si legge");

        // I limiti stanno solo sull'edizione touch, e ci sono entrambi.
        if (corpo.Touch
                ? corpo.LimitePlc <= 0 || corpo.LimiteTag <= 0
                : corpo.LimitePlc != 0 || corpo.LimiteTag != 0)
            return EsitoLicenzaFirmata.No(corpo.Touch
                ? "questa licenza touch non dichiara i suoi limiti di PLC e di tag: non è nella " +
                      "forma che il portale emette, e non la uso"
                : "questa licenza porta limiti di PLC o di tag senza essere dell'edizione touch: " +
                      "non è nella forma che il portale emette, e non la uso");

        // La scatola ha sempre la scadenza e il modulo di teleassistenza, è del prodotto
        // Quaravia e non è una prova.
        if (corpo.Scatola
                && (!corpo.ScadeIl.HasValue
                    || corpo.Prova
                    || !string.Equals(corpo.Prodotto, "Quaravia", StringComparison.Ordinal)
                    || !(corpo.Moduli ?? Array.Empty<string>())
                        .Contains("teleassistenza", StringComparer.OrdinalIgnoreCase)))
            return EsitoLicenzaFirmata.No(
                "questa licenza della scatola di teleassistenza non ha la scadenza o il modulo " +
                "«teleassistenza»: non è nella forma che il portale emette, e non la uso");

        return new EsitoLicenzaFirmata(true, "", corpo);
    }

    /// <summary>
    /// Controlla l'ora che il portale firma per questa postazione.
    /// </summary>
    /// <remarks>
    /// Il <b>nonce</b> fa la differenza tra una risposta vera e una registrata: la postazione
    /// ne sceglie uno a caso prima di chiedere, e una risposta rigiocata non lo porta.
    /// </remarks>
    public static EsitoOraFirmata VerificaOra(string testo, string chiavePubblicaPem,
        string licenzaId, string impronta, string nonce)
    {
        var letta = LeggiOra(testo, chiavePubblicaPem);
        if (!letta.Valida || letta.Ora is not { } ora) return letta;

        if (!NonceValido(nonce) || !string.Equals(ora.Nonce, nonce, StringComparison.Ordinal))
            return new EsitoOraFirmata(false,
                "l'ora del portale non risponde a questa richiesta: è vecchia, oppure è di un'altra",
                ora);

        return LicenzaEMacchina(ora, licenzaId, impronta);
    }

    /// <summary>
    /// Controlla l'ora del portale portata con sé da un evento scritto in passato.
    /// </summary>
    /// <remarks>
    /// Niente nonce: la richiesta è di tempo fa, e si controllano solo firma, licenza e macchina.
    /// </remarks>
    public static EsitoOraFirmata VerificaOraSalvata(string testo, string chiavePubblicaPem,
        string licenzaId, string impronta)
    {
        var letta = LeggiOra(testo, chiavePubblicaPem);
        if (letta.Ora is not { } ora || !letta.Valida) return letta;

        return LicenzaEMacchina(ora, licenzaId, impronta);
    }

    /// <summary>
    /// Legge l'ora firmata: firma, forma, e basta. Il sì sul nonce non sta qui.
    /// </summary>
    private static EsitoOraFirmata LeggiOra(string testo, string chiavePubblicaPem)
    {
        var (dati, errore) = DatiFirmati(testo, chiavePubblicaPem, "l'ora del portale");
        if (dati is null) return EsitoOraFirmata.No(errore);

        var prefisso = Encoding.UTF8.GetBytes(IntestazioneOra + "\n");
        if (dati.Length <= prefisso.Length
            || !dati.AsSpan(0, prefisso.Length).SequenceEqual(prefisso))
            return EsitoOraFirmata.No("questa firma non è un'ora del portale");

        OraFirmata? ora;
        try { ora = JsonSerializer.Deserialize<OraFirmata>(dati.AsSpan(prefisso.Length), Forma); }
        catch (Exception) { return EsitoOraFirmata.No("l'ora del portale è firmata ma il contenuto non si legge"); }

        if (ora is not null) return new EsitoOraFirmata(true, "", ora);
        return EsitoOraFirmata.No("l'ora del portale è firmata ma vuota");
    }

    private static EsitoOraFirmata LicenzaEMacchina(OraFirmata ora, string licenzaId, string impronta)
    {
        if (!string.Equals(ora.LicenzaId, licenzaId, StringComparison.Ordinal))
            return new EsitoOraFirmata(false, "l'ora del portale è di un'altra licenza", ora);
        if (!ImprontaMacchina.Stessa(ora.Impronta, impronta))
            return new EsitoOraFirmata(false, "l'ora del portale è di un'altra macchina", ora);
        return new EsitoOraFirmata(true, "", ora);
    }

    /// <summary>Un nonce da 128 bit, in 32 caratteri esadecimali minuscoli.</summary>
    public static string NuovoNonce()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Se un nonce è della forma che <see cref="NuovoNonce"/> emette.
    /// </summary>
    public static bool NonceValido(string? nonce)
        => nonce is { Length: 32 } && nonce.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// L'impronta di un progetto: i primi 32 caratteri esadecimali dello SHA-256 del suo id.
    /// </summary>
    public static string ImprontaDelProgetto(string progettoId)
        => Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes("zalvoro-progetto-v1|" + progettoId)))
            .ToLowerInvariant()[..32];

    /// <summary>
    /// Se <paramref name="impronta"/> è della forma che <see cref="ImprontaDelProgetto"/> emette.
    /// </summary>
    /// <remarks>
    /// Controlla solo la forma — trentadue caratteri esadecimali minuscoli — non che il
    /// progetto esista.
    /// </remarks>
    public static bool ImprontaProgettoValida(string? impronta) => NonceValido(impronta);

    /// <summary>
    /// Verifica che la licenza valga <b>per questo prodotto, in questa macchina, adesso</b>.
    /// </summary>
    /// <remarks>
    /// Il prodotto si confronta senza curarsi delle maiuscole.
    /// </remarks>
    public static EsitoLicenzaFirmata Verifica(string testo, string chiavePubblicaPem,
        string prodotto, string improntaDiQuestaMacchina, DateTimeOffset adesso)
    {
        var letta = Leggi(testo, chiavePubblicaPem);
        if (letta.Corpo is not { } corpo) return letta;

        if (!string.Equals(corpo.Prodotto, prodotto, StringComparison.OrdinalIgnoreCase))
            return new EsitoLicenzaFirmata(false,
                $"questa licenza è per «{corpo.Prodotto}», non per «{prodotto}»", corpo);

        if (!ImprontaMacchina.Stessa(corpo.Impronta, improntaDiQuestaMacchina))
            return new EsitoLicenzaFirmata(false,
                "questa licenza è stata attivata su un'altra macchina. " +
                "Se hai cambiato PC o scheda madre, annulla l'attivazione dal portale " +
                "e rifattene una per questa.", corpo);

        if (corpo.ScadeIl is { } scade)
        {
            var fine = scade.AddDays(Math.Max(0, corpo.TolleranzaGiorni));
            if (adesso > fine)
                return new EsitoLicenzaFirmata(false,
                    $"licenza scaduta il {scade:d}; anche la tolleranza di {corpo.TolleranzaGiorni} giorni " +
                    $"è finita il {fine:d}", corpo);

            if (adesso > scade)
                return new EsitoLicenzaFirmata(true,
                    $"licenza scaduta il {scade:d}: si lavora fino al {fine:d} grazie alla tolleranza. " +
                    (string.Equals(corpo.Prodotto, "Zalvoro", StringComparison.OrdinalIgnoreCase)
                        ? "Se è un abbonamento pagato sul portale, il file rinnovato arriva da solo alla " +
                          "postazione collegata appena Stripe incassa il periodo nuovo; altrimenti rinnova " +
                          "la licenza prima di allora."
                        : corpo.Scatola
                            ? "Se l'abbonamento della scatola è attivo sul portale, il file rinnovato " +
                              "arriva da solo alla scatola appena Stripe incassa l'anno nuovo; altrimenti " +
                              "rinnovalo dall'area riservata prima di allora."
                            : "Rinnovala prima di allora."), corpo);
        }

        // Senza scadenza la licenza vale senza limite di tempo.
        return new EsitoLicenzaFirmata(true, "", corpo);
    }

    /// <summary>Una nuova coppia di chiavi P-256: la privata firma, la pubblica verifica.</summary>
    public static (string PrivataPem, string PubblicaPem) NuovaCoppia()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportECPrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>
    /// Il PEM com'è dentro, quello che il framework legge.
    /// </summary>
    /// <remarks>
    /// Le chiavi possono arrivare avvolte in un altro strato base64, perché un PEM ha gli a
    /// capo nel mezzo e una variabile d'ambiente non sempre li regge. Se il testo contiene già
    /// «-----BEGIN», o non è base64, esce uguale.
    /// </remarks>
    public static string Pem(string valore)
    {
        var p = (valore ?? "").Trim();
        if (p.Length == 0 || p.Contains("-----BEGIN", StringComparison.Ordinal)) return p;
        try
        {
            var dentro = Encoding.UTF8.GetString(Convert.FromBase64String(p));
            return dentro.Contains("-----BEGIN", StringComparison.Ordinal) ? dentro : p;
        }
        catch (FormatException) { return p; }   // non era base64: il testo com'è
    }

    /// <summary>
    /// La forma del JSON firmato, condivisa da emissione e lettura.
    /// </summary>
    private static readonly JsonSerializerOptions Forma = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        // I caratteri non ASCII escono come sono, senza escape.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

using System.Security.Cryptography;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>L'esito di emettere od aggiornare il file di licenza di una macchina: c'è il</summary>
/// <summary>file, se ne viene uno, e se no il perché — in parole non in codice errore.</summary>
public sealed record EsitoEmissione(
    bool Fatta,
    string Motivo,
    string File = "",
    Attivazione? Attivazione = null);

/// <summary>Emette i file di licenza firmati, da un portale.</summary>
/// <remarks>
/// <para>È il portale a tenere la <b>chiave privata</b> di firma — mai nel programma del
/// cliente. Il cliente ha solo la chiave pubblica, e può verificare ma non falsificare:
/// è la differenza che fa contare la licenza su una macchina che il cliente possiede.</para>
/// <para>La chiave viene dalla variabile d'ambiente, e il nome dice cosa contiene. Se
/// non c'è o non si legge, il portale gira lo stesso — ma non emette niente.</para>
/// </remarks>
public sealed class EmissioneLicenze
{
    /// <summary>Da dove viene la chiave privata di firma — in produzione la mette il gestore.</summary>
    public const string NomeVariabile = "ZALVORO_CHIAVE_LICENZE";

    private readonly Commercio _commercio;
    private readonly IClock _orologio;
    private readonly Func<string?> _chiavePrivata;

    public EmissioneLicenze(Commercio commercio, IClock orologio, Func<string?> chiavePrivata)
    {
        _commercio = commercio;
        _orologio = orologio;
        _chiavePrivata = chiavePrivata;
        _porta = new object();
    }

    /// <summary>Se questo portale sa firmare: c'è una chiave privata e si legge.</summary>
    public bool PuoFirmare => ImprontaChiave() is not null;

    /// <summary>L'impronta della chiave di firma, per mostrarla nel pannello: serve a</summary>
    /// <summary>capire con quale chiave è stato firmato un file.</summary>
    /// <remarks>
    /// <para>L'impronta è calcolata una volta per chiave già letta, e si ricalcola solo
    /// se la chiave è cambiata: la pagina del pannello chiede l'impronta e la chiave
    /// pubblica a ogni ricarica, e sono sempre le stesse due — un'importazione della firma
    /// non è lavoro da fare a ogni clic. La macchina sta in <see cref="ImprontaChiave"/>:
    /// chi serve solo l'impronta non si porta dietro anche il PEM della pubblica.</para>
    /// </remarks>
    public string? ImprontaChiave()
    {
        var testo = _chiavePrivata();
        if (string.IsNullOrWhiteSpace(testo)) return null;
        lock (_porta)
        {
            if (testo == _ultimaChiave) return _ultimaImpronta;
            // L'impronta è quella della chiave PUBBLICA — la stessa che vede un
            // programma quando verifica — non quella della privata del portale.
            string? impronta, pubblica;
            try
            {
                using var firma = ECDsa.Create();
                firma.ImportFromPem(LicenzaFirmata.Pem(testo));
                impronta = firma.KeySize == 256
                    ? Convert.ToHexString(SHA256.HashData(firma.ExportSubjectPublicKeyInfo())).ToLowerInvariant()[..32]
                    : null;
                pubblica = impronta is null ? null : firma.ExportSubjectPublicKeyInfoPem();
            }
            catch (Exception)
            {
                impronta = null;
                pubblica = null;
            }
            (_ultimaChiave, _ultimaImpronta, _ultimaPubblica) = (testo, impronta, pubblica);
            return _ultimaImpronta;
        }
    }

    private string? ChiavePubblica()
    {
        if (ImprontaChiave() is null) return null;
        lock (_porta) return _ultimaPubblica;
    }

    private string? _ultimaChiave;
    private string? _ultimaImpronta;
    private string? _ultimaPubblica;
    private readonly object _porta;

    /// <summary>Attiva una macchina e ne ritorna il file di licenza firmato.</summary>
    public EsitoEmissione Attiva(Licenza licenza, string impronta, string nomeMacchina, string fattaDa)
    {
        if (!PuoFirmare) return new(false, SenzaChiave);

        EsitoAttivazione esito;
        try
        {
            esito = _commercio.Attivazioni.Attiva(
                licenza, impronta, nomeMacchina, fattaDa,
                a => Costruisci(licenza, a));
        }
        catch (CryptographicException)
        {
            return new(false, "La firma non è riuscita: niente è stato attivato e il posto resta libero. Riprova fra poco.");
        }
        catch (ArgumentException)
        {
            return new(false, "La chiave di firma non si legge: niente è stato attivato e il posto resta libero.");
        }
        if (!esito.Fatta || esito.Attivazione is null)
            return new(false, esito.Motivo);
        return new(true, esito.Motivo, esito.File, esito.Attivazione);
    }

    /// <summary>Ricostruisce il file di licenza di una attivazione che c'è già.</summary>
    /// <remarks>
    /// Per quando il cliente ha perso il file — formattato il PC — ma l'attivazione è
    /// viva: non si toccano le postazioni, si firma di nuovo. È per questo che
    /// <b>non</b> c'è una firma lunga salvata da parte: i file si firmano al momento,
    /// con la chiave di adesso.
    /// </remarks>
    public EsitoEmissione Riscarica(Licenza licenza, Attivazione attivazione)
    {
        if (!PuoFirmare)
            return new(false, "Questo portale non è configurato per emettere licenze: la chiave di firma manca o non si legge.");
        if (licenza.RevocataIl is not null)
            return new(false, $"questa licenza è stata revocata il {licenza.RevocataIl:d}: non se ne firmano altri file.");
        if (!attivazione.Viva)
            return new(false, $"questa attivazione è stata annullata il {attivazione.AnnullataIl:d}: se ti serve ancora quella macchina, riattivala.");
        if (!string.Equals(attivazione.LicenzaId, licenza.LicenzaId, StringComparison.Ordinal))
            return new(false, "questa attivazione non appartiene a questa licenza");

        // Una prova finita o annullata non riceve altri file; se è legata a un
        // progetto, il file nuovo porta lo stesso legame.
        string? legaA = null;
        if (licenza.Prova)
        {
            if (licenza.ScadeIl is { } fine && _orologio.Now > fine)
                return new(false, MessaggiProva.Finita(fine));
            var richiesta = _commercio.ProveDiZalvoro.PerLicenza(licenza.LicenzaId);
            if (richiesta?.AnnullataIl is { } annullata)
                return new(false, MessaggiProva.Annullata(annullata));
            if (richiesta is { Legata: true })
                legaA = richiesta.ImprontaProgetto;
        }

        try { return new(true, "", Costruisci(licenza, attivazione, legaA), attivazione); }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            return new(false, "La firma non è riuscita: riprova fra poco.");
        }
    }

    /// <summary>Attiva una prova di Zalvoro su una macchina, e ne emette il file a</summary>
    /// <summary>nome del <b>conto</b>.</summary>
    public EsitoProva AttivaProva(string contoId, string email, string impronta, string nomeMacchina)
    {
        if (!PuoFirmare)
            return new(false, SenzaChiave, "firma");
        // Il conto può avere una denominazione — è quella che finisce scritta nel
        // file. Quando non ce l'ha, vale l'email.
        var intestazione = _commercio.ClienteDi(contoId)?.Denominazione;
        string intestatario = intestazione is { Length: > 0 } ? intestazione : email;
        try
        {
            return _commercio.ProveDiZalvoro.Attiva(contoId, email, intestatario, impronta, nomeMacchina, Costruisci);
        }
        catch (CryptographicException)
        {
            return new(false, "La firma non è riuscita: niente è stato attivato e la prova non è stata consumata. Riprova fra poco.", "firma");
        }
        catch (ArgumentException)
        {
            return new(false, "La chiave di firma non si legge: niente è stato attivato e la prova non è stata consumata.", "firma");
        }
    }

    /// <summary>L'ora del portale, firmata sull'impronta del programma e sul suo numero</summary>
    /// <summary>di richiesta — la prova del tempo che quel programma non poteva avere da</summary>
    /// <summary>sé; per un abbonamento, anche il file rinnovato se ce n'è uno.</summary>
    /// <remarks>
    /// L'ora dev'essere del portale: con quella del cliente un orologio spostato sulla
    /// macchina regalerebbe i giorni che non ha.
    /// </remarks>
    public EsitoOraDelPortale OraDellaProva(string licenza, string nonce)
    {
        var pubblica = ChiavePubblica();
        if (pubblica is null) return new(false, SenzaChiave);
        // Il numero della richiesta dev'essere nella forma attesa prima di firmare.
        if (!LicenzaFirmata.NonceValido(nonce))
            return new(false, "Il numero della richiesta non è nella forma attesa (32 caratteri esadecimali): non firmo niente.");

        bool aPagamento = false;
        CorpoLicenza corpo;
        (string Ora, DateTimeOffset? Scadenza)? stato;
        if (DiQuestoPortale(licenza, pubblica) is { } prova)
        {
            corpo = prova;
            // L'ultima ora data è quella segnata per questa impronta.
            stato = _commercio.ProveDiZalvoro.StatoPerOra(corpo.LicenzaId, corpo.Impronta);
        }
        else if (PagataConScadenza(licenza, pubblica) is { } abbonamento)
        {
            corpo = abbonamento;
            aPagamento = true;
            // Anche qui l'ultima ora data è quella dell'attivazione e dell'impronta
            // che chiede, non di tutto il gruppo.
            stato = _commercio.Attivazioni.StatoPerOra(corpo.LicenzaId, corpo.AttivazioneId, corpo.Impronta);
            // Non c'è: l'attivazione non ha più quell'impronta o la licenza non è di
            // questo portale.
            if (stato is null)
                return new(false, corpo.Scatola ? ScatolaNonRegistrata : NonRegistrata);
        }
        else return new(false, "Questa prova di Zalvoro non è registrata su questo portale per questa macchina: non firmo niente.");
        if (stato is not { } spec)
            return new(false, "Questa prova di Zalvoro non è registrata su questo portale per questa macchina: non firmo niente.");
        var risposta = new OraFirmata(_orologio.Now, corpo.LicenzaId, corpo.Impronta,
            nonce, spec.Ora, spec.Scadenza);
        try
        {
            return new(true, "", LicenzaFirmata.FirmaOra(risposta, _chiavePrivata()!),
                aPagamento ? Rinnovata(corpo) : "");
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            return new(false, "La firma non è riuscita: riprova fra poco.");
        }
    }

    /// <summary>Lega una prova di Zalvoro a un progetto, e ne firma di nuovo il file.</summary>
    public EsitoProva LegaLaProva(string licenza, string? improntaProgetto)
    {
        var pubblica = ChiavePubblica();
        if (pubblica is null)
            return new(false, SenzaChiave, "firma");
        if (DiQuestoPortale(licenza, pubblica) is not { } corpo)
            return new(false, "Questa prova di Zalvoro non è registrata su questo portale per questa macchina: non firmo niente.", "sconosciuta");
        try
        {
            return _commercio.ProveDiZalvoro.Lega(corpo.LicenzaId, corpo.Impronta, improntaProgetto ?? "", Costruisci);
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            return new(false, "La firma non è riuscita: il legame non è stato scritto. Riprova fra poco.", "firma");
        }
    }

    /// <summary>La prova di Zalvoro in <paramref name="testo"/>, se firmata con questa
    /// <paramref name="pubblica"/> e se è di Zalvoro: un altro prodotto non passa di qui.</summary>
    private static CorpoLicenza? DiQuestoPortale(string? testo, string pubblica)
    {
        var letta = LicenzaFirmata.Leggi(testo ?? "", pubblica);
        return letta is { Valida: true, Corpo: { Prova: true } corpo }
            && string.Equals(corpo.Prodotto, "Zalvoro", StringComparison.Ordinal)
                ? corpo : null;
    }

    /// <summary>La licenza <b>pagata</b> con scadenza — l'abbonamento di Zalvoro, o quella
    /// di una scatola di Quaravia — la sola che il portale gestisce con la conferma
    /// dell'ora: una perpetua non ha scadenza da decidere, e una prova è l'altra strada.</summary>
    private static CorpoLicenza? PagataConScadenza(string? testo, string pubblica)
    {
        var letta = LicenzaFirmata.Leggi(testo ?? "", pubblica);
        return letta is { Valida: true, Corpo: { Prova: false, ScadeIl: not null } corpo }
            && (string.Equals(corpo.Prodotto, "Zalvoro", StringComparison.Ordinal)
                || (corpo.Scatola && string.Equals(corpo.Prodotto, "Quaravia", StringComparison.Ordinal)))
                ? corpo : null;
    }

    /// <summary>Se la licenza ha sul conto una scadenza più lontana di quella del file —</summary>
    /// <summary>un rinnovo pagato — il file firmato col <b>nuovo</b> fine; se no, vuoto.</summary>
    private string Rinnovata(CorpoLicenza corpo)
    {
        var licenza = _commercio.Licenze.PerId(corpo.LicenzaId);
        if (licenza is null || licenza.RevocataIl is not null || licenza.Prova)
            return "";
        if (licenza.ScadeIl is not { } fineVecchia || corpo.ScadeIl is not { } fineDelFile
            || fineVecchia <= fineDelFile)
            return "";
        var attivazione = _commercio.Attivazioni.Di(licenza.LicenzaId)
            .FirstOrDefault(a => a.Viva && string.Equals(a.AttivazioneId, corpo.AttivazioneId, StringComparison.Ordinal));
        return attivazione is null ? "" : Costruisci(licenza, attivazione);
    }

    /// <summary>Il testo firmato della licenza, così com'è nel file.</summary>
    private string Costruisci(Licenza licenza, Attivazione attivazione, string? improntaProgetto = null)
    {
        return LicenzaFirmata.Firma(new(
            licenza.LicenzaId, attivazione.AttivazioneId, licenza.Prodotto, licenza.ContoId,
            licenza.Intestatario, attivazione.Impronta, licenza.Postazioni,
            licenza.EmessaIl, attivazione.AttivataIl, licenza.ScadeIl,
            licenza.TolleranzaGiorni, licenza.Moduli, licenza.Prova, licenza.LimiteProgetti,
            // Vuoto o null: la prova non è legata a un progetto, e nel file resta null.
            string.IsNullOrEmpty(improntaProgetto) ? null : improntaProgetto,
            licenza.Edizione.Length == 0 ? null : licenza.Edizione,
            licenza.LimitePlc,
            licenza.LimiteTag),
            _chiavePrivata()!);
    }

    /// <summary>Il nome in cui il file esce sul disco: prodotto, tipo di licenza e nome</summary>
    /// <summary>della macchina (o l'inizio dell'impronta), in minuscolo.</summary>
    public static string NomeFile(Licenza licenza, Attivazione attivazione)
    {
        string breve = new(
            (attivazione.NomeMacchina.Length > 0
                ? attivazione.NomeMacchina
                : attivazione.Impronta[..Math.Min(8, attivazione.Impronta.Length)])
            .Select(c => char.IsLetterOrDigit(c) ? c : '-')
            .ToArray());
        return (licenza.Prova ? licenza.Prodotto + "-prova-" + breve + ".licenza"
            : licenza.Touch ? licenza.Prodotto + "-touch-" + breve + ".licenza"
            : licenza.Scatola ? licenza.Prodotto + "-scatola-" + breve + ".licenza"
            : licenza.Prodotto + "-" + breve + ".licenza").ToLowerInvariant();
    }

    public const string SenzaChiave =
        "Questo portale non è configurato per emettere licenze: la chiave di firma "
        + "manca o non si legge. Finché è così non emetto licenze non firmate, "
        + "che non proverebbero niente.";

    public const string NonRegistrata =
        "Questa licenza di Zalvoro non è registrata su questo portale per questa macchina: non firmo niente.";

    public const string ScatolaNonRegistrata =
        "Questa licenza della scatola di teleassistenza non è registrata su questo portale per questa macchina: non firmo niente.";
}

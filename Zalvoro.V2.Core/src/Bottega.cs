namespace Zalvoro.V2.Core;

/// <summary>
/// Il permesso riusabile di bottega: dentro questi confini non serve il consenso al singolo colpo,
/// e fuori non diventa «tutto».
///
/// Il tipo, la copia, la CPU e il blocco sono confrontati davvero. Non il <i>contenuto</i> dello
/// scambio: questa è un'autorizzazione di categoria, non la firma di una verifica puntuale.
///
/// Si ammette quello che crea o sostituisce un blocco di <b>logica</b> — un blocco funzionale o una
/// funzione FC.
///
/// <b>I dati non ci vanno.</b> I nuovi DB e UDT richiedono il consenso per contenuto esatto sulla
/// copia, e non sono coperti da un permesso riusabile.
///
/// <b>I blocchi di organizzazione no</b>: decidono che cosa gira e quando, e restano a assenso singolo.
///
/// <b>I blocchi di sicurezza no.</b> Si riconoscono per il nome (F_FDBACK, F_SafeStop, F_EStop1,
/// F_Muting…): il riconoscimento non è una garanzia, e nel dubbio si chiede.
/// </summary>
public static class Bottega
{
    public const string ModuloOfficina = "officina";
    /// <summary>Il tipo del blocco, scritto sulla richiesta: senza, il recinto non si apre.</summary>
    public const string ChiaveTipo = "tipoBlocco";
    /// <summary>
    /// Il sorgente ha dichiarato il blocco di sicurezza. Il nome resta l'altra metà del recinto.
    /// </summary>
    public const string ChiaveSicurezza = "sicurezzaDichiarata";

    public const int DurataMinuti = 480;

    /// <summary>Il recinto, dentro il quale una scrittura non serve chiedersela: il permesso è questo.</summary>
    public static (bool Vale, string Motivo) Ammette(string nomeBlocco, string tipoDichiarato)
    {
        if (string.IsNullOrWhiteSpace(nomeBlocco))
        {
            return (false, "il blocco non è dichiarato: senza sapere su che cosa si scrive, nessun permesso di bottega");
        }

        var t = (tipoDichiarato ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0)
        {
            return (false, "il tipo del blocco non è noto: la bottega copre solo quello che si è potuto leggere");
        }
        if (t == "ORGANIZATION_BLOCK")
        {
            return (false, "è un blocco di organizzazione (OB): decide che cosa gira e quando, e resta a assenso singolo");
        }
        if (t == "DATA_BLOCK" || t == "TYPE")
        {
            return (false, "i nuovi DB e UDT richiedono il consenso per contenuto esatto sulla copia; non sono coperti da un permesso riusabile di bottega");
        }
        if (t != "FUNCTION_BLOCK" && t != "FUNCTION")
        {
            return (false, $"tipo «{tipoDichiarato}» non previsto in bottega");
        }

        if (SaDiSicurezza(nomeBlocco))
        {
            return (false, $"il nome «{nomeBlocco}» somiglia a un blocco di sicurezza: resta a assenso singolo. Il riconoscimento è sul nome e non è una garanzia — è il motivo per cui, nel dubbio, si chiede.");
        }

        return (true, "");
    }

    /// <summary>
    /// Riconosce dal nome un blocco di <b>sicurezza</b> — F_FDBACK, F_SafeStop, F_EStop1, F_Muting —
    /// più quelli della libreria di sicurezza che non portano la F.
    /// </summary>
    public static bool SaDiSicurezza(string nome)
    {
        var n = (nome ?? "").Trim();
        if (n.Length == 0)
        {
            return true; // Senza nome, nel dubbio, si tratta come di sicurezza.
        }
        // Il prefisso F: F_ semplice, FB_F_, FC_F_.
        if (n.StartsWith("F_", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("FB_F_", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("FC_F_", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        foreach (var parola in Parole)
        {
            if (n.Contains(parola, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        foreach (var p in LibreriaF)
        {
            if (n.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static readonly string[] Parole =
    [
        "safety", "sicurezza", "failsafe", "fail_safe",
        "estop", "e_stop", "emergenza", "emergency", "barriera", "barriere",
        "interblocc", "fungo", "muting", "ripari", "riparo", "cancell"
    ];

    /// <summary>I prefissi dei blocchi della libreria di sicurezza.</summary>
    private static readonly string[] LibreriaF =
    [
        "FDBACK", "ACK_GL", "ACK_OP", "SENDDP", "RCVDP", "SENDS7", "RCVS7",
        "MUTING", "TWO_H_EN", "TWO_HAND", "SFDOOR", "ESTOP1", "EV1OO2DI", "SF_"
    ];

    public static AmbitoPermesso Ambito(string copiaDiLavoro, string dispositivo, string blocco) =>
        new(copiaDiLavoro, dispositivo, new[] { "tia_importa_blocco" }, blocco);

    public static AmbitoPermesso Ambito(
        string copiaDiLavoro,
        string dispositivo,
        string blocco,
        IProfiloCostruttore profilo) =>
        Costruttori.ESiemens(profilo.Id)
            ? Ambito(copiaDiLavoro, dispositivo, blocco)
            : new AmbitoPermesso(
                copiaDiLavoro,
                dispositivo,
                profilo.OperazioniDiBottega.ToArray(),
                blocco);

    /// <summary>La stessa bottega del Core con la colonna vertebrale del costruttore.</summary>
    public static (bool Vale, string Motivo) Ammette(
        IProfiloCostruttore profilo,
        string nome,
        string tipo,
        bool dichiarataDiSicurezza = false) =>
        dichiarataDiSicurezza
            ? (false, $"il sorgente dichiara «{nome}» di sicurezza: resta a assenso singolo")
            : profilo.AmmetteInBottega(nome, tipo, dichiarataDiSicurezza);
}

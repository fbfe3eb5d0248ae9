using System.Text.RegularExpressions;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// I dati dell'azienda che emette la fattura: il venditore sulla copia cartacea e sul
/// file XML <c>&lt;CedentePrestatore&gt;</c>, con la lista dei regimi presa dal decreto.
/// </summary>
public sealed record DatiAzienda(
    string Denominazione, string PartitaIva, string CodiceFiscale,
    string Indirizzo, string Cap, string Comune, string Provincia, string Nazione,
    /// <summary>RF01 ordinario, RF18 per esempio altro regime, RF19 forfetario, RF02 minimi: codice del
    /// decreto del Mef, di sole maiuscole.</summary>
    string RegimeFiscale,
    string Pec = null, string Telefono = null,
    /// <summary>Il conto su cui ricevere i pagamenti.</summary>
    string Iban = null, string Rea = null)
{
    /// <summary>I codici del regime fiscale del decreto del Mef.</summary>
    public static readonly IReadOnlyDictionary<string, string> RegimiFiscali = new Dictionary<string, string>
    {
        ["RF01"] = "ordinario", ["RF02"] = "contribuenti minimi", ["RF04"] = "agricoltura e attività connesse",
        ["RF05"] = "vendita sali e tabacchi", ["RF11"] = "agenzie viaggi e turismo",
        ["RF16"] = "IVA per cassa P.A.", ["RF17"] = "IVA per cassa", ["RF18"] = "altro", ["RF19"] = "regime forfettario",
    };
}

/// <summary>
/// Il cliente a cui si fattura: da registrare una volta, riusabile.
/// </summary>
public sealed record DatiCliente(
    /// <summary>Persona giuridica (Azienda = true) o privato.</summary>
    bool Azienda,
    /// <summary>Denominazione per l'azienda, NomeCognome per il privato.</summary>
    string Denominazione,
    /// <summary>Obbligatoria per l'azienda.</summary>
    string PartitaIva, string CodiceFiscale,
    string Indirizzo, string Cap, string Comune, string Provincia, string Nazione,
    /// <summary>Codice destinatario SDI di sette caratteri; per gli esteri il segnaposto <c>XXXXXXX</c>.</summary>
    string CodiceDestinatario = null, string Pec = null);

/// <summary>Un'anagrafica non utilizzabile: controllate prima di mandarla in stampa.</summary>
public sealed class DatiNonValidiException : Exception
{
    public DatiNonValidiException(string message) : base(message) { }
}

/*
 * Enumerations of the supervision model: how a tag is used, block access and kind, where a tag's
 * value comes from, retention, device kind and environment.
 */
namespace Zalvoro.V2.Scada;

/// <summary>
/// A cosa serve un tag. Il terzo Boolean non sa di essere l'arresto d'emergenza, e una ricetta
/// può scrivere su un DB letto così com'è senza che nessuno se ne accorga.
/// </summary>
public enum GenereUtilizzo
{
    /// <summary>Letto e basta.</summary>
    Binding,
    Allarme,
    /// <summary>Un'operazione dal pannello (pulsante, selettore).</summary>
    Comando,
    Parametro,      // letto e anche scritto dal pannello: l'operatore inserisce il valore
    Ricetta,
    Storico         // campionato nel tempo
}

/// <summary>L'accesso del blocco sul campo. Standard è quello di default.</summary>
public enum AccessoBlocco { Standard, Ottimizzato }

/// <summary>
/// Validazione requires an address exactly when the origin is Plc, and checks overlaps only among
/// Plc tags.
/// </summary>
public enum OrigineTag
{
    Plc,        // letto dal PLC (default)
    Calcolata,  // espressione
    Costante,
    Simulata
}

public enum Ritenzione { Nessuna, Parziale, Totale }

/// <summary>
/// Validazione requires a TIA key only for a Plc whose protocol is S7.
/// </summary>
public enum GenereDispositivo
{
    Plc,       // default
    Hmi,       // pannello operatore
    PcRuntime  // nodo di rete (SCADA/Edge)
}

public enum Ambiente { Banco, Impianto }

public enum TipoBlocco { FB, FC, OB, DB, UDT }

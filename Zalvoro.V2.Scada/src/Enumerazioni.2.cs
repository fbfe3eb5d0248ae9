/*
 * Declares the enumerations the SCADA model uses for its fields. They hold no logic, and each
 * member takes its numeric value from its position, starting at zero.
 */
namespace Zalvoro.V2.Scada;

public enum AccessoBlocco
{
    Standard,
    Ottimizzato,
    Sconosciuto,
}

public enum AccessoTag
{
    Lettura,
    LetturaScrittura,
}

public enum Ambiente
{
    Banco,
    Impianto,
    Offline,
}

[Obsolete("Usa Stato e Semaforo: qui «falso» e «guasto» sono lo stesso colore.")]
public enum ColoreStato
{
    Grigio,
    Verde,
    Rosso,
}

public enum GenereComando
{
    Livello,
    Impulso,
    Mailbox,
}

public enum GenereDispositivo
{
    Plc,
    Hmi,
    PcRuntime,
    Sconosciuto,
}

public enum GenereUtilizzo
{
    Binding,
    Allarme,
    Comando,
    Parametro,
    Ricetta,
    Storico,
    Task,
}

public enum Gravita
{
    Segnalazione,
    Avviso,
    Guasto,
    Blocco,
}

public enum OrigineTag
{
    Plc,
    Calcolata,
    Costante,
    Simulata,
}

public enum ProfiloVisuale
{
    Attuatore,
    SpiaDigitale,
    SpiaDiAllarme,
}

public enum Ritenzione
{
    Nessuna,
    Parziale,
    Totale,
}

public enum Ruolo
{
    Visualizzatore,
    Operatore,
    Manutentore,
    Amministratore,
}

/// <summary>
/// The zero value is Sconosciuto, so default(Stato) and any state left unset read as unknown rather
/// than inactive.
/// </summary>
public enum Stato
{
    Sconosciuto,
    Inattivo,
    Attivo,
    Transizione,
    Guasto,
}

public enum TipoBlocco
{
    FB,
    FC,
    OB,
    DB,
    UDT,
    PlcProgram,
}

public enum TipoPorta
{
    Booleana,
    Numerica,
}

namespace Quaravia.Tunnel;

/// <summary>
/// Event kinds with contiguous values 0 to 17, covering connection, consent, flows, networks,
/// discarded frames, counters, technician address and identity, and the unapplied no-confirmation
/// setting.
/// </summary>
public enum TipoEventoAssistenza
{
    TecnicoCollegato = 0,
    ConsensoChiesto = 1,
    ConsensoDato = 2,
    ConsensoNegato = 3,
    FlussoAperto = 4,
    FlussoRifiutato = 5,
    FlussoChiuso = 6,
    CanaleCompromesso = 7,
    SessioneChiusa = 8,
    ReteAperta = 9,
    ReteRifiutata = 10,
    TramaScartata = 11,
    ContatoriRete = 12,
    ReteChiusa = 13,
    IndirizzoTecnico = 14,
    IdentitaTecnico = 15,
    ConsensoAutomatico = 16,
    SenzaConfermaNonApplicato = 17,
}

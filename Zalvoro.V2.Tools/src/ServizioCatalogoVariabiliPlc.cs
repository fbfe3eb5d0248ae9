/*
 * Immutable result records for a project variable scan: the project catalog nests lists of
 * detected sessions and of groups, each group holding its own variables and counts.
 */
namespace Zalvoro.V2.Tools;

/// <summary>
/// Totale, Diretti and Simbolici are stored as given; nothing here checks that they add up.
/// </summary>
public sealed record GruppoCatalogoPlc(
    string Id,
    string Categoria,
    string EtichettaCategoria,
    string Nome,
    string Fonte,
    int Totale,
    int Diretti,
    int Simbolici,
    string NomeBloccoDb,
    int? NumeroDbAssegnato,
    IReadOnlyList<VariabileCatalogoPlc> Variabili);

public sealed record SessioneTiaRilevataPlc(
    int Pid,
    string PercorsoProgetto,
    string NomeProgetto,
    bool Collegata);

/// <summary>
/// IstanzePlcsim is typed as object, so its items have no shape fixed here.
/// </summary>
public sealed record CatalogoVariabiliProgetto(
    string ProtocolloCommessa,
    string DestinazioneCommessa,
    string CartellaCommessa,
    IReadOnlyList<string> ProgettiTiaRilevati,
    IReadOnlyList<SessioneTiaRilevataPlc> SessioniTia,
    IReadOnlyList<object> IstanzePlcsim,
    string NotaPlcsim,
    IReadOnlyDictionary<string, int> MappaNumeriDb,
    IReadOnlyList<string> BlocchiDbSenzaNumero,
    int TotaleVariabili,
    int TotaleDiretti,
    int TotaleSimbolici,
    int FileAnalizzati,
    long DurataScansioneMs,
    IReadOnlyList<GruppoCatalogoPlc> Gruppi);

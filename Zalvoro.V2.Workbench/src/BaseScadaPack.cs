namespace Zalvoro.V2.Local;

using Zalvoro.V2.Codex;
using Zalvoro.V2.Pacchetto;
using Zalvoro.V2.Tools;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// Riepilogo del progetto SCADA/HMI sopra la BaseScada operativa.
/// </summary>
public sealed record RiepilogoBaseScada(
    IReadOnlyList<string> Dispositivi,
    int Tag,
    IReadOnlyList<string> Pagine,
    string Principale,
    int Comandi,
    int Parametri,
    int Allarmi,
    IReadOnlyList<string> Ricette,
    int SerieStorico,
    int Testi);

/// <summary>
/// Pacchetto SCADA/HMI con manifest e hash SHA-256.
/// </summary>
public sealed record PacchettoBaseScada(
    string Percorso,
    string Sha256,
    long Byte,
    Manifest Manifest,
    string FileSha256);

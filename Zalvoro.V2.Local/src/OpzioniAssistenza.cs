/*
 * Holds the limits for remote assistance sessions as an init-only record, so settings can be
 * overridden through object initializers or with expressions. Code validity, maximum session
 * length and keep-alive interval default to ProtocolloPonte values; the counts and the six-hour
 * permanent duration have fixed defaults.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Quaravia.Tunnel;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

public sealed record OpzioniAssistenza
{
    public TimeSpan ValiditaCodice { get; init; } = ProtocolloPonte.ValiditaCodice;
    public TimeSpan DurataMassima { get; init; } = ProtocolloPonte.DurataMassimaSessione;
    public int TentativiPerCodice { get; init; } = 5;
    public int IngressiOgniDieciMinuti { get; init; } = 10;
    public int SportelliOgniOra { get; init; } = 20;
    public int SportelliMassimi { get; init; } = 500;
    public int PermanentiOgniOra { get; init; } = 60;
    public int PermanentiMassimi { get; init; } = 2000;
    public int PermanentiPerIndirizzo { get; init; } = 10;
    public TimeSpan DurataPermanente { get; init; } = TimeSpan.FromHours(6);
    public TimeSpan IntervalloVivo { get; init; } = ProtocolloPonte.IntervalloVivo;
}

/*
 * Immutable record bundling status flags, byte counts, percentage, current file, error text,
 * hardware and profile.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// The percentage is stored next to the byte counts, and nothing here derives or checks it.
/// </summary>
public sealed record StatoAiLocaleInstallazione(
    string Fase,
    bool Occupato,
    bool Installata,
    bool Pronto,
    string FileCorrente,
    long RicevutiByte,
    long TotaleByte,
    double ProgressoPercento,
    string Errore,
    HardwareAiLocale Hardware,
    ConfigurazioneAi Profilo);

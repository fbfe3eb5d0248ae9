/*
 * Abstracts storage of one AdesioneConoscenza: availability, reading, writing and deletion.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

public interface IArchivioAdesione
{
    bool Disponibile { get; }
    AdesioneConoscenza? Leggi();
    void Scrivi(AdesioneConoscenza adesione);
    void Cancella();
}

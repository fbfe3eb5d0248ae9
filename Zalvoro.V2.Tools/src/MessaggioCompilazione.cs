/*
 * Declares a record holding three strings: a status, a location and a message text.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;

namespace Zalvoro.V2.Tools;

public sealed record MessaggioCompilazione(string Stato, string Dove, string Testo);

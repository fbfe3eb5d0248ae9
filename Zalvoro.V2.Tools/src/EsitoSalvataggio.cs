/*
 * Holds a save's outcome as two flags plus project and path strings.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Sorgenti;

namespace Zalvoro.V2.Tools;

public sealed record EsitoSalvataggio(bool Salvato, bool Gia, string Progetto, string Percorso);

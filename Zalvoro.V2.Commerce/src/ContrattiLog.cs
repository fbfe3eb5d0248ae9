using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

using System.Security.Cryptography;

namespace Zalvoro.V2.Commerce;

/// <summary>Un'attivazione del prodotto.</summary>
public sealed record Attivazione(string AttivazioneId, string LicenzaId, string Impronta, string NomeMacchina,
                                 DateTimeOffset AttivataIl, DateTimeOffset? AnnullataIl, string MotivoAnnullo, string FattaDa)
{ public bool Viva => AnnullataIl == null; }

/// <summary>L'esito di un'attivazione del prodotto.</summary>
public sealed record EsitoAttivazione(bool Fatta, string Motivo, Attivazione? Attivazione = null, string File = "");

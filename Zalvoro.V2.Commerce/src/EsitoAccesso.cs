/*
 * Result record pairing a Conto and a Gettone string, or an Errore message.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Commerce;

public sealed record EsitoAccesso(Conto Conto, string Gettone, string Errore)
{
    /// <summary>
    /// True only when both Conto and Gettone are non-null; Errore is ignored.
    /// </summary>
    public bool Riuscito => Conto is not null && Gettone is not null;
}

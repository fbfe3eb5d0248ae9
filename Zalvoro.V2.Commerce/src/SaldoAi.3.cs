/*
 * Declares the records for an AI spending balance: its totals, its ledger movements, and a
 * per-request record whose Stato field uses five string constants.
 */
using Microsoft.Data.Sqlite;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce
{
    /// <summary>
    /// Every amount is a whole long count, so totals add without rounding.
    /// </summary>
    public sealed record StatoSaldoAi(
        long InclusoMicroEuro,
        long AcquistatoMicroEuro,
        long PrenotatoMicroEuro,
        long DisponibileMicroEuro,
        DateTimeOffset? ProssimaScadenzaIncluso,
        long DebitoMicroEuro);

    public sealed record MovimentoAi(string Id, string Tipo, long MicroEuro, string Riferimento, DateTimeOffset CreatoIl);

    public sealed record RichiestaSaldoAi(
        string ContoId,
        string LavoroId,
        string RichiestaId,
        string Impronta,
        string Stato,
        long MassimoMicroEuro,
        long BudgetLavoroMicroEuro,
        long CostoMicroEuro,
        long AddebitatoMicroEuro,
        string RispostaProviderId,
        TariffaAi Tariffa,
        ConsumoAi Consumo,
        DateTimeOffset CreataIl,
        DateTimeOffset AggiornataIl)
    {
        /// <summary>
        /// Stato values are plain strings, so the record itself accepts any string, not only these
        /// five.
        /// </summary>
        public const string Prenotata = "prenotata";
        public const string Inviata = "inviata";
        public const string Incerta = "incerta";
        public const string Liquidata = "liquidata";
        public const string Annullata = "annullata";
    }
}

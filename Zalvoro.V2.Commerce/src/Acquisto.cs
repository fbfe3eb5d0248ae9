namespace Zalvoro.V2.Commerce
{
    /// <summary>
    /// Un acquisto di un pacchetto dal catalogo: il documento del cliente (checkout) prima che diventi un pagamento.
    ///
    /// L'acquisto registra quale pacchetto e quante postazioni ha scelto il cliente, fissa i prezzi (netti da IVA), l'imposta e il totale, e porta il cliente verso il portale di pagamento.
    ///
    /// Stati espliciti: aperto (checkout in corso o al pagamento) -&gt; pagato (portale confermato) | abbandonato (sessione scaduta) | rimborsato.
    /// </summary>
    public sealed record Acquisto(
        /// <summary>Il codice dell'acquisto.</summary>
        string AcquistoId,

        /// <summary>Il Conto cliente a cui emettere la fattura a pagamento avvenuto.</summary>
        string ContoId,

        /// <summary>Il codice del pacchetto dal catalogo.</summary>
        string Codice,

        /// <summary>Quante postazioni il cliente ha chiesto.</summary>
        int Postazioni,

        /// <summary>Il prezzo del pacchetto in centesimi, netto da IVA (a 19,99 EUR -> 1999): qui si fissa quello pagato per questo acquisto.</summary>
        long ImponibileCent,

        /// <summary>L'aliquota IVA applicata.</summary>
        decimal Aliquota,

        /// <summary>L'imposta calcolata sull'imponibile, in centesimi.</summary>
        long ImpostaCent,

        /// <summary>Il totale pagato dal cliente, in centesimi.</summary>
        long TotaleCent,

        bool Lancio,

        /// <summary>La sessione di checkout al portale di pagamento.</summary>
        string SessioneId,

        /// <summary>Lo stato dell'acquisto (vedi <see cref="Aperto"/>).</summary>
        string Stato,

        /// <summary>L'abbonamento creato al pagamento.</summary>
        string AbbonamentoId,

        /// <summary>Il pagamento confermato dal portale.</summary>
        string PagamentoId,

        /// <summary>La licenza emessa al pagamento.</summary>
        string LicenzaId,

        /// <summary>Data/ora creazione (in UTC).</summary>
        System.DateTimeOffset CreatoIl,

        /// <summary>Data/ora di conferma del pagamento (in UTC), null finche' non pagato.</summary>
        System.DateTimeOffset? PagatoIl)
    {
        
        /// <summary>
        /// Checkout in corso o al pagamento.
        /// </summary>
        public const string Aperto = "aperto";
        /// <summary>
        /// Pagamento confermato dal portale.
        /// </summary>
        public const string Pagato = "pagato";

        /// <summary>
        /// Acquisto rimborsato.
        /// </summary>
        public const string Rimborsato = "rimborsato";

        /// <summary>
        /// Sessione di checkout scaduta senza pagamento.
        /// </summary>
        public const string Abbandonato = "abbandonato";
    }

    /// <summary>
    /// L'abbonamento rinnovabile del cliente, collegato all'acquisto e alla licenza che lo hanno originato.
    /// </summary>
    public sealed record Abbonamento(
        /// <summary>Il codice dell'abbonamento.</summary>
        string AbbonamentoId,

        /// <summary>Il Conto cliente dell'abbonamento.</summary>
        string ContoId,

        /// <summary>L'acquisto che ha creato l'abbonamento.</summary>
        string AcquistoId,

        /// <summary>Il pacchetto dal catalogo.</summary>
        string Codice,

        /// <summary>La licenza collegata all'abbonamento.</summary>
        string LicenzaId,

        /// <summary>Le postazioni coperte dall'abbonamento.</summary>
        int Postazioni,

        /// <summary>Lo stato dell'abbonamento.</summary>
        string Stato,

        /// <summary>True se il cliente ha disdetto l'abbonamento.</summary>
        bool Disdetto,

        /// <summary>La fine del periodo corrente, se nota.</summary>
        System.DateTimeOffset? FinePeriodo,

        /// <summary>La nota del cliente (il motivo della disdetta).</summary>
        string Nota,

        /// <summary>Data/ora di ultima modifica (in UTC).</summary>
        System.DateTimeOffset AggiornatoIl);
}

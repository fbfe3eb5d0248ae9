/*
 * Turns account events and service notices into ready-to-send emails. Each is returned as a
 * Messaggio with a subject, a plain-text body and a dark HTML body, and both bodies hold an
 * Italian part followed by an English one. The public builders either assemble their two texts
 * themselves and pass them through Impagina and Html, or hand titles, lines, button labels and
 * notes to Semplice, which does both. Impagina adds signatures, separators and the privacy
 * disclaimers to the plain text, and Html wraps the same pieces in table markup with inline
 * styles. Most dates shown to readers go through InItalia, so day counts and printed days follow
 * Rome's calendar. The class keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Zalvoro.V2.Commerce
{
    /// <summary>Il testo dei messaggi di Zalvoro: le email del conto e gli avvisi di servizio.
    /// Ogni email ha due parti, italiano e inglese, ciascuna con il proprio titolo, il
    /// proprio pulsante e la propria nota, in testo semplice e in HTML.</summary>
    public static class Messaggi
    {
        // Colori del tema scuro.
        private const string Fondo = "#181818";
        /// <summary>
        /// Background of the central 600-pixel card. It is drawn on top of Fondo, which fills the
        /// whole page and the footer cell.
        /// </summary>
        private const string Carta = "#242424";
        /// <summary>
        /// Accent colour for the button fill, the wordmark and the rule under the header. Button
        /// text uses Fondo on top of this fill.
        /// </summary>
        private const string Oro = "#bd9552";
        /// <summary>Oro chiaro: il colore del collegamento scritto sotto il pulsante.</summary>
        private const string OroChiaro = "#dbb262";
        /// <summary>
        /// Main text colour for titles, greetings and body paragraphs on both the card and the page
        /// backgrounds.
        /// </summary>
        private const string Testo = "#f3f3f3";
        /// <summary>Il grigio di note, didascalie e piè di pagina.</summary>
        private const string Tenue = "#b0b0b0";
        /// <summary>
        /// Colour of the card outline, of the thin rule between the Italian and English blocks, and
        /// of the border above the footer.
        /// </summary>
        private const string Bordo = "#414141";
        /// <summary>
        /// Font stack repeated in every inline style, because the markup has no stylesheet. The
        /// single quotes let it sit inside double-quoted style attributes.
        /// </summary>
        private const string Carattere = "'Segoe UI',Roboto,Helvetica,Arial,sans-serif";

        /// <summary>
        /// Italian culture shared by the date and amount formatters, so months print in Italian and
        /// decimals use a comma: 1234 cents becomes 12,34.
        /// </summary>
        private static readonly CultureInfo Italiano = CultureInfo.GetCultureInfo("it-IT");

        // ----- Recupero password -------------------------------------------------------

        /// <summary>Il messaggio del recupero password: un collegamento che vale 30 minuti e
        /// si usa una sola volta.</summary>
        public static Messaggio RecuperaPassword(string collegamento, string sito, DatiAzienda azienda)
        {
            // In both plain-text parts the link follows the sentence after a blank line, on a line
            // of its own. The HTML version shows it through the button and the copy-this-address
            // line built by Html instead.
            var it = "Hai richiesto una nuova password per Zalvoro. Il link vale 30 minuti e si usa una sola volta. Se non sei stato tu, ignora questa email: la password attuale resta valida.\n\n" + collegamento;
            var en = "You requested a new Zalvoro password. This link expires in 30 minutes and can be used once. If you did not request it, ignore this email: your current password remains valid.\n\n" + collegamento;
            // The HTML gets empty notes, so the grey note paragraph in each block is rendered
            // empty. The body sentences are fixed text and Html inserts them as they are.
            return new Messaggio(
                "Zalvoro — recupera la password / reset your password",
                Impagina(it, en, azienda),
                Html(
                    "Scegli una nuova password", "Choose a new password",
                    "Hai richiesto una nuova password per Zalvoro. Il link vale 30 minuti e si usa una sola volta. Se non sei stato tu, ignora questa email: la password attuale resta valida.",
                    "You requested a new Zalvoro password. This link expires in 30 minutes and can be used once. If you did not request it, ignore this email: your current password remains valid.",
                    "Reimposta la password", "Reset password",
                    "", "",
                    collegamento,
                    sito, azienda,
                    "Il tuo link per recuperare l'accesso a Zalvoro"));
        }

        // ----- Conferma dell'indirizzo --------------------------------------------------

        /// <summary>Messaggio di conferma dell'indirizzo: il collegamento vale 24 ore. Se
        /// l'iscrizione porta crediti di prova, il messaggio li annuncia; con
        /// <paramref name="rinvio"/> dice che il collegamento di prima non vale più.</summary>
        public static Messaggio ConfermaIndirizzo(
            string collegamento, int crediti, string sito, DatiAzienda azienda, bool rinvio = false)
        {
            // Any positive credit count switches every variant of the wording to mention trial
            // credits; zero or a negative count gives the plain confirmation wording. With crediti
            // 50, the preview begins 'Conferma il tuo indirizzo e ricevi 50 crediti di prova',
            // followed by the English half.
            var conCrediti = crediti > 0;

            // Every line ends with AppendLine, so the built strings already finish with a newline.
            // Impagina relies on that before it adds the blank line and the signature.
            var it = new StringBuilder();
            it.AppendLine("Ciao,");
            it.AppendLine();
            // rinvio changes only the opening, the title and the validity sentence. The link, the
            // credit sentence and the closing reassurance are the same for a first send and a
            // resend.
            it.AppendLine(rinvio ? "ecco di nuovo il collegamento per confermare questo indirizzo." : "benvenuto in Zalvoro.");
            it.AppendLine();
            it.AppendLine(conCrediti ? $"Per ricevere i {crediti} crediti di prova, conferma che questo indirizzo è tuo:" : "Per confermare che questo indirizzo è tuo, apri questo collegamento:");
            it.AppendLine();
            it.AppendLine(collegamento);
            it.AppendLine();
            // On a resend the reader is told that the earlier link is void. The same wording is
            // repeated in the HTML notes, so both formats say the same thing.
            it.AppendLine(rinvio
                ? "Il collegamento vale 24 ore e quello di prima non è più valido."
                : "Il collegamento vale 24 ore.");
            it.AppendLine("Se non ti sei iscritto tu, ignora questo messaggio: senza aprire il collegamento non succede niente.");

            var en = new StringBuilder();
            en.AppendLine("Hello,");
            en.AppendLine();
            en.AppendLine(rinvio ? "here is the confirmation link for this address again." : "welcome to Zalvoro.");
            en.AppendLine();
            en.AppendLine(conCrediti ? $"To receive your {crediti} trial credits, confirm that this address is yours:" : "To confirm that this address is yours, open this link:");
            en.AppendLine();
            en.AppendLine(collegamento);
            en.AppendLine();
            en.AppendLine(rinvio
                ? "The link is valid for 24 hours; the previous one no longer works."
                : "The link is valid for 24 hours.");
            en.AppendLine("If you did not sign up, please ignore this message: nothing happens unless the link is opened.");

            // The HTML bodies carry a strong tag on purpose, because Html inserts bodies without
            // encoding. The only value interpolated into them is the integer crediti.
            return new Messaggio(
                "Zalvoro — conferma il tuo indirizzo / confirm your address",
                Impagina(it.ToString(), en.ToString(), azienda),
                Html(rinvio ? "Ecco di nuovo il collegamento" : "Benvenuto in Zalvoro",
                     rinvio ? "Here is the link again" : "Welcome to Zalvoro",
                     conCrediti ? $"Conferma che questo indirizzo è tuo e i <strong>{crediti} crediti di prova</strong> finiscono subito sul tuo conto." : "Conferma che questo indirizzo è tuo.",
                     conCrediti ? $"Confirm that this address is yours and your <strong>{crediti} trial credits</strong> will be added to your account right away." : "Confirm that this address is yours.",
                     "Conferma il mio indirizzo", "Confirm my address",
                     (rinvio ? "Il collegamento vale 24 ore e quello di prima non è più valido. " : "Il collegamento vale 24 ore. ")
                         + "Se non ti sei iscritto tu, ignora questo messaggio: senza aprire il collegamento non succede niente.",
                     (rinvio ? "The link is valid for 24 hours; the previous one no longer works. " : "The link is valid for 24 hours. ")
                         + "If you did not sign up, please ignore this message: nothing happens unless the link is opened.",
                     collegamento,
                     sito, azienda,
                     conCrediti ? $"Conferma il tuo indirizzo e ricevi {crediti} crediti di prova · Confirm your address to get {crediti} trial credits" : "Conferma il tuo indirizzo · Confirm your address"));
        }

        // ----- Condizioni generali, art. 33 ----------------------------------------------

        /// <summary>Il codice monouso per accettare le condizioni e approvare le clausole
        /// dell'art. 33. Digitarlo è la firma elettronica dell'accettazione; il collegamento
        /// porta al testo delle condizioni.</summary>
        public static Messaggio CodiceAccettazione(
            string codice, TestoLegale condizioni, int clausole, string sito, DatiAzienda azienda)
        {
            // A clause count of zero selects the shorter consumer wording built through Semplice,
            // which lists no clauses and mentions the 14-day withdrawal right. Any other count,
            // including a negative one, goes on to the full business wording below.
            if (clausole == 0)
            {
                // Senza clausole da approvare (condizioni per i privati): niente elenco, e
                // un testo più breve.
                return Semplice(
                    "Zalvoro — codice per accettare le condizioni: " + codice,
                    "Il tuo codice: " + codice, "Your code: " + codice,
                    new[]
                    {
                        $"Conferma nell'area riservata le condizioni per i privati, versione {condizioni.Versione}, con il codice {codice}.",
                        "Il codice vale 15 minuti. Per gli acquisti mantieni il recesso di 14 giorni anche dopo l'attivazione.",
                    },
                    $"Confirm the consumer terms, version {condizioni.Versione}, with code {codice}. Valid for 15 minutes. Your 14-day withdrawal right remains available after activation.",
                    "Leggi le condizioni", "Read the terms",
                    "Se non hai richiesto il codice, ignora questa email.",
                    "If you did not request this code, ignore this email.",
                    sito + condizioni.Percorso, sito, azienda,
                    "Conferma delle condizioni per i privati");
            }

            // The validity shown comes from the shared code duration, and the cast truncates it to
            // whole minutes: a duration of 15 minutes 40 seconds prints as 15.
            var minuti = (int)Accettazioni.DurataCodice.TotalMinutes;
            // Percorso is appended directly to sito, so sito is expected to end without a slash
            // and Percorso to begin with one.
            var percorso = sito + condizioni.Percorso;

            var it = new StringBuilder();
            it.AppendLine("Ciao,");
            it.AppendLine();
            it.AppendLine($"questo è il codice per accettare le condizioni generali di Zalvoro (versione {condizioni.Versione} del {condizioni.Data}) "
                + $"e approvare una per una le {clausole} clausole dell'art. 33:");
            it.AppendLine();
            // The code stands indented on a line of its own so it can be spotted and copied from
            // the plain text. In HTML it appears in the title and the inbox preview instead.
            it.AppendLine($"    {codice}");
            it.AppendLine();
            // The attempt limit of 5 is fixed text and is not read from anything. A change to the
            // real limit must be repeated here and in the Italian HTML note below.
            it.AppendLine($"Scrivilo nell'area riservata, dove l'hai chiesto. Vale {minuti} minuti e si può sbagliare al massimo 5 volte. "
                + "Digitarlo è la tua firma elettronica: vale come approvazione " +
                  "specifica per iscritto delle clausole (artt. 1341 e 1342 del codice civile).");
            it.AppendLine();
            it.AppendLine("Il testo delle condizioni: " + percorso);
            it.AppendLine("Se non l'hai chiesto tu, ignora questo messaggio: senza il codice non si accetta niente.");

            var en = new StringBuilder();
            en.AppendLine("Hello,");
            en.AppendLine();
            // The English part is shorter and says that the terms are in Italian. The code is
            // repeated at the end of the sentence.
            en.AppendLine($"this is your one-time code to accept Zalvoro' general terms (version {condizioni.Versione}), which are in Italian: {codice}");
            en.AppendLine($"It is valid for {minuti} minutes. If you did not ask for it, please ignore this message.");

            // The code appears in the subject, both HTML titles and the preview, so it can be read
            // without opening the message. Version and date are encoded before they go into the
            // raw HTML body; the clause count is an integer.
            return new Messaggio(
                "Zalvoro — codice per accettare le condizioni: " + codice,
                Impagina(it.ToString(), en.ToString(), azienda),
                Html("Il tuo codice: " + codice, "Your code: " + codice,
                     $"Scrivilo nell'area riservata per accettare le condizioni generali (versione {E(condizioni.Versione)} "
                         + $"del {E(condizioni.Data)}) e approvare una per una le <strong>{clausole} clausole dell'art. 33</strong>. "
                         + "Digitarlo è la tua firma elettronica.",
                     "Type it in your account area to accept Zalvoro' general terms. They are in Italian.",
                     "Leggi le condizioni", "Read the terms",
                     $"Il codice vale {minuti} minuti e si può sbagliare al massimo 5 volte. "
                         + "Se non l'hai chiesto tu, ignora questo messaggio: senza il codice non si accetta niente.",
                     $"The code is valid for {minuti} minutes. If you did not ask for it, please ignore this message.",
                     percorso, sito, azienda,
                     $"Codice {codice} · valido {minuti} minuti"));
        }

        /// <summary>La conferma che l'accettazione c'è stata, con la versione e l'impronta
        /// SHA-256 del testo accettato.
        ///
        /// Per un professionista elenca clausola per clausola cosa è stato approvato; in
        /// entrambi i casi il testo semplice porta il testo intero delle condizioni
        /// accettate.</summary>
        public static Messaggio AccettazioneConfermata(
            Accettazione a, TestoLegale condizioni, IReadOnlyList<ClausolaDaApprovare> clausole,
            string sito, DatiAzienda azienda, bool puoPagare = false)
        {
            // The branch depends on the acceptance record's own Professionista flag, not on the
            // clause list passed in. Consumers get a short Semplice message, and the clauses
            // parameter is not used for them.
            if (!a.Professionista)
            {
                // Per i privati mettere le clausole dell'elenco art. 33 sarebbe
                // inesatto: l'accettazione registrata qui è quella delle condizioni
                // generali, e le nomina così.
                var scheda = Semplice("Zalvoro — condizioni generali " + condizioni.Versione + " accettate",
                    "Condizioni accettate come privato", "Consumer terms accepted",
                    new[]
                    {
                        "Hai confermato le condizioni versione " + condizioni.Versione + " con il codice ricevuto per email.",
                        "Impronta SHA-256: " + a.ImprontaCondizioni + ".",
                        "Puoi attivare la prova gratuita. Gli acquisti online per i privati sono disponibili in Italia.",
                        "Per recedere da un acquisto entro 14 giorni, anche dopo l'attivazione, scrivi a info@borealis.example. Rimborso integrale entro 14 giorni dalla richiesta.",
                        "Modulo di recesso: " + sito + "/legale/modulo-di-recesso",
                    },
                    "Your consumer terms have been confirmed. Your 14-day withdrawal right remains available after activation. Contact info@borealis.example to withdraw. The full accepted Italian terms are in the text version of this email.",
                    "Leggi le condizioni", "Read the terms",
                    "Conserva questa email con il testo accettato.",
                    "Keep this email with the accepted terms.",
                    sito + condizioni.Percorso, sito, azienda,
                    "Condizioni per i privati confermate");
                // Il testo intero delle condizioni accettate va in coda al testo semplice.
                return scheda with { Testo = scheda.Testo + "\n\n" + condizioni.Markdown };
            }

            // The same address serves as the button target and in the closing sentence of the
            // plain text.
            var percorso = sito + condizioni.Percorso;
            // The confirmation time is printed in UTC, with the invariant culture and a literal
            // UTC suffix, and is not converted to Rome time. If the record has no time, the
            // sentence starts with an empty date.
            var data = a.ConfermataIl?.ToString("dd/MM/yyyy HH:mm 'UTC'", CultureInfo.InvariantCulture) ?? "";

            var it = new StringBuilder();
            it.AppendLine("Ciao,");
            it.AppendLine();
            // The clause count comes from the acceptance record (a.Clausole), while the texts
            // listed below come from the clausole parameter. The caller must therefore pass a list
            // that matches what was approved. puoPagare changes only the last sentence: when
            // false, it points the reader to a written offer instead of direct purchase.
            it.AppendLine($"il {data} hai accettato le condizioni generali di Zalvoro, versione {condizioni.Versione} del {condizioni.Data} "
                + $"(impronta SHA-256 {a.ImprontaCondizioni}), e hai approvato specificamente, con il codice monouso, "
                + $"le {a.Clausole.Count} clausole dell'art. 33. "
                + (puoPagare ? "Da adesso puoi attivare la prova e comprare." : "Da adesso puoi attivare la prova. Per acquistare scrivici a info@borealis.example: ti mandiamo l'offerta."));
            it.AppendLine();
            it.AppendLine("Le clausole approvate:");
            // Each approved clause is printed as its reference with the title in brackets, then
            // its full text, with blank lines between clauses. An empty list leaves only the
            // heading.
            foreach (var c in clausole)
            {
                it.AppendLine();
                it.AppendLine($"— {c.Riferimento} ({c.Titolo})");
                it.AppendLine(c.Testo);
            }
            it.AppendLine();
            it.AppendLine($"Il testo delle condizioni accettate è qui sotto per intero: conserva questo messaggio. La versione in vigore "
                + $"è sempre a {percorso}.");
            it.AppendLine();
            it.AppendLine("======================================================================");
            it.AppendLine();
            // Nel testo semplice i marcatori del grassetto sarebbero solo rumore.
            it.AppendLine(condizioni.Markdown.Replace("**", ""));
            // The full terms sit between two identical rules, which keeps the accepted text apart
            // from the greeting above and from the English part that Impagina appends.
            it.AppendLine("======================================================================");

            var en = new StringBuilder();
            en.AppendLine("Hello,");
            en.AppendLine();
            // The English part only refers back to the Italian text, because the terms appear only
            // in Italian.
            en.AppendLine("you accepted Zalvoro' general terms, version " + condizioni.Versione + ", and approved the clauses of art. 33 with your one-time code. The full Italian text is above.");

            // The HTML leaves out the clause texts and the full terms and points to the plain-text
            // version. The SHA-256 fingerprint goes in the note, so both formats carry it.
            return new Messaggio("Zalvoro — condizioni generali " + condizioni.Versione + " accettate",
                Impagina(it.ToString(), en.ToString(), azienda),
                Html("Condizioni accettate", "Terms accepted",
                     $"Hai accettato le condizioni generali, versione {E(condizioni.Versione)} del {E(condizioni.Data)}, e "
                         + $"approvato con il codice le {a.Clausole.Count} clausole dell'art. 33. Nella versione testuale di "
                         + "questo messaggio trovi il testo intero delle condizioni accettate.",
                     "You accepted Zalvoro' general terms and approved the clauses of art. 33 with your one-time code.",
                     "Leggi le condizioni", "Read the terms",
                     "Impronta SHA-256 del testo accettato: " + a.ImprontaCondizioni + ".",
                     "SHA-256 of the accepted text: " + a.ImprontaCondizioni + ".",
                     percorso, sito, azienda,
                     "Condizioni generali " + condizioni.Versione + " accettate"));
        }

        /// <summary>Il promemoria del rinnovo dell'abbonamento annuale: la data in cui si
        /// rinnova, l'importo addebitato sulla carta registrata, e come si disdice
        /// dall'area riservata.</summary>
        public static Messaggio AvvisoRinnovo(AvvisoDaMandare a, string sito, DatiAzienda azienda)
        {
            // Two renderings of the same day: Italian day-month-year for the Italian text and
            // subject, and an English month-first form with the invariant culture. FinePeriodo is
            // formatted as given, without conversion to Rome time.
            var quando = a.FinePeriodo.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("it-IT"));
            var quandoEn = a.FinePeriodo.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
            // Italiano: virgola per i decimali.
            var imponibile = ((decimal)a.Prezzo.ImponibileCent / 100m).ToString("0.00", Italiano);
            // Amounts arrive in cents and are divided as decimals, so no binary rounding creeps
            // in: 12200 cents gives 122,00.
            var totale = ((decimal)a.Prezzo.TotaleCent / 100m).ToString("0.00", Italiano);
            // A zero rate selects the form without tax, which shows only the total. With a taxable
            // amount of 100,00, rate 22 and total 122,00, the text reads '100,00 € + IVA 22% =
            // 122,00 €'. The 0.## format drops trailing zeros from the rate.
            var toccaIva = a.Prezzo.Iva.Aliquota > 0m;
            var prezzo = toccaIva
                ? $"{imponibile} € + IVA {a.Prezzo.Iva.Aliquota:0.##}% = {totale} €"
                : $"{totale} €, senza IVA";
            // The seat count picks the noun: 1 gives 'postazione', and any other number, including
            // 0, gives 'postazioni'.
            var cosa = $"{a.Voce.Nome}, {a.Abbonamento.Postazioni} " +
                       (a.Abbonamento.Postazioni == 1 ? "postazione" : "postazioni");

            var it = new StringBuilder();
            it.AppendLine("Ciao,");
            it.AppendLine();
            it.AppendLine($"il {quando} il tuo abbonamento annuale si rinnova da solo per un altro anno: {cosa}.");
            it.AppendLine($"Importo del rinnovo: {prezzo}, addebitato sulla carta che hai registrato.");
            it.AppendLine();
            it.AppendLine("Se va bene così, non devi fare niente. Se non vuoi rinnovare, disdici dall'area riservata prima di quel giorno: l'abbonamento resta attivo fino alla fine dell'anno già pagato e poi non si rinnova.");
            it.AppendLine();
            it.AppendLine($"Area riservata: {sito}/");

            var en = new StringBuilder();
            en.AppendLine("Hello,");
            en.AppendLine();
            en.AppendLine($"on {quandoEn} your yearly subscription ({cosa}) renews automatically. If you do not want to renew, cancel it from your account area before that date.");

            // The subject, the Italian title and the preview all carry the renewal day. The price
            // is encoded before it goes in bold into the raw HTML body.
            return new Messaggio("Zalvoro — il tuo abbonamento annuale si rinnova il " + quando,
                Impagina(it.ToString(), en.ToString(), azienda),
                Html("Il " + quando + " il tuo abbonamento si rinnova", "Your subscription renews on " + quandoEn,
                     E(cosa) + ". Importo del rinnovo: <strong>" + E(prezzo) + "</strong>, addebitato sulla carta registrata. Se va bene così, non devi fare niente.",
                     E(cosa) + ". If you do not want to renew, cancel it from your account area before that date.",
                     "Apri l'area riservata", "Open your account",
                     "Se non vuoi rinnovare, disdici dall'area riservata prima di quel giorno: l'abbonamento resta attivo fino alla fine dell'anno già pagato.",
                     "The subscription stays active until the end of the year already paid.",
                     sito + "/", sito, azienda, "Rinnovo il " + quando + " · " + prezzo));
        }

        // ----- Avvisi di servizio ---------------------------------------------------------

        /// <summary>Il messaggio per un <see cref="AvvisoDiServizio"/>: recesso, contestazione
        /// di un pagamento, sospensione e riattivazione della licenza, pagamento non
        /// riuscito, prova in scadenza, disdetta.</summary>
        public static Messaggio Avviso(
            AvvisoDiServizio a, DateTimeOffset adesso, string sito, DatiAzienda azienda)
        {
            // Customer notices point their button to the site root. Owner notices below build
            // their own anchors on sito instead.
            var percorso = sito + "/";
            // Builds the product wording for customer notices from optional data fields. A voce of
            // 'X' with postazioni '3' gives 'X, 3 postazioni', and '1' gives the singular. A
            // missing, zero or non-numeric seat count leaves just 'X'. Without voce the result is
            // empty; the suspension and reactivation cases check its Length before using it.
            var conPlugin = a.Dato("voce") is { } voce
                ? voce + (int.TryParse(a.Dato("postazioni"), out var n) && n > 0
                    ? $", {n} {(n == 1 ? "postazione" : "postazioni")}" : "")
                : "";

            // Each notice type returns its own message. An unknown type reaches the default branch
            // and throws, so a new type needs its own case here.
            switch (a.Tipo)
            {
                // Receipt of a withdrawal declaration, in two forms: one for the owner, who has to
                // handle it, and one as the customer's receipt.
                case "recesso-ricevuto":
                {
                    // The refund deadline is optional. Without it the owner's preview uses a
                    // generic label, and the customer text avoids naming a day.
                    var rimborso = a.Data("rimborsoEntro");
                    // Missing fields print as empty text inside the interpolated sentence, and a
                    // missing declaration becomes an empty line.
                    var righe = new List<string>
                    {
                        $"Nome: {a.Dato("nome")}. Email: {a.Dato("email")}. Acquisto: {a.Riferimento}. Prodotto: {a.Dato("prodotto")}.",
                        "Ricevuta il: " + a.Dato("ricevuta") + ".",
                        a.Dato("dichiarazione") ?? "",
                    };
                    // Only the exact value 'titolare' selects the owner version. Any other
                    // recipient, or none, gets the customer receipt.
                    if (a.Dato("destinatario") == "titolare")
                    {
                        // Without a recorded status, the owner sees 'da valutare'.
                        righe.Add("Stato: " + (a.Dato("stato") ?? "da valutare") + ".");
                        righe.Add("Il rimborso si fa da Stripe, sullo stesso metodo di pagamento: il portale non lo esegue da solo, e non risulta eseguito con questa email. Quando Stripe lo conferma, il recesso si chiude da solo.");
                        // The owner's button opens the purchases anchor. The note speaks of the
                        // reminder three days before the deadline, whose wording the
                        // 'recesso-promemoria' case builds.
                        return Semplice(
                            "Zalvoro — recesso da gestire, acquisto " + a.Riferimento,
                            "Recesso da gestire", "Withdrawal to handle", righe,
                            $"Withdrawal declaration for {a.Riferimento}, received {a.Dato("ricevuta")}. Status: {a.Dato("stato")}. The refund is made by the owner from Stripe.",
                            "Apri i recessi", "Open withdrawals",
                            "Tre giorni prima della scadenza arriva un promemoria, se il recesso è ancora aperto.",
                            "A reminder follows three days before the deadline if still open.",
                            sito + "/#area/acquisti", sito, azienda,
                            rimborso is { } rb ? "Rimborso entro il " + Giorno(rb)
                                               : "Recesso da gestire");
                    }
                    // La chiusura dipende da quel che c'è davvero: se il rimborso risulta
                    // già fatto non resta niente da promettere, e la frase sul giorno del
                    // rimborso si dice solo quando quel giorno esiste.
                    righe.Add(a.Dato("giaRimborsato") == "si"
                        ? "Il rimborso integrale di questo acquisto risulta già registrato: non devi fare altro. Questa è la ricevuta della dichiarazione."
                        : a.Dato("diritto") switch
                        {
                            "si" when rimborso is { } entro =>
                                "Hai dichiarato il recesso entro 14 giorni dall'acquisto: il rimborso integrale ti arriva entro il " + Giorno(entro) + ", sullo stesso metodo di pagamento e senza commissioni. Questa è la ricevuta della dichiarazione: il rimborso non risulta eseguito con questa email.",
                            "no" =>
                                "Abbiamo ricevuto la tua richiesta: la valutiamo e ti rispondiamo per email. Questa è la ricevuta della dichiarazione: il rimborso non risulta eseguito con questa email.",
                            _ =>
                                "Questa è la ricevuta della dichiarazione. Il rimborso è gestito dal titolare e non risulta eseguito con questa email. Per il recesso entro 14 giorni il rimborso integrale è dovuto entro 14 giorni dalla comunicazione.",
                        });

                    // The English summary follows the Italian closing but checks only diritto.
                    // 'si' with a deadline adds the due day as a UTC month-first date, 'no' adds
                    // the review sentence, and anything else adds nothing.
                    return Semplice(
                        "Zalvoro — ricevuta del recesso " + a.Riferimento,
                        "Dichiarazione di recesso ricevuta", "Withdrawal declaration received",
                        righe,
                        $"Withdrawal declaration for {a.Riferimento}, received {a.Dato("ricevuta")}. This receipt is not confirmation of a completed refund."
                            + (a.Dato("diritto") == "si" && rimborso is { } rEn
                                ? $" The full refund is due by {rEn.UtcDateTime:MMMM d, yyyy}."
                                : a.Dato("diritto") == "no"
                                    ? " We will review your request and reply by email."
                                    : ""),
                        "Apri gli acquisti", "Open purchases",
                        "Conserva questa ricevuta.", "Keep this receipt.",
                        sito + "/#area/acquisti", sito, azienda, "Ricevuta di recesso");
                }

                // Owner reminder about a pending refund deadline, worded by how many Rome calendar
                // days remain.
                case "recesso-promemoria":
                {
                    // A missing deadline falls back to now, which makes the count zero and the
                    // wording 'scade oggi'.
                    var scade = a.Data("rimborsoEntro") ?? adesso;
                    // Days are counted between calendar dates in Rome, not as elapsed hours. With
                    // now at 23:50 and the deadline at 00:10 the next day, giorni is 1 and the
                    // text says 'scade domani'.
                    var giorni = (InItalia(scade).Date - InItalia(adesso).Date).Days;
                    // A negative count reads 'è scaduto', 0 reads 'scade oggi', 1 reads 'scade
                    // domani', and 5 reads 'scade fra 5 giorni'. The same phrase goes into the
                    // subject and the Italian title.
                    var quando = giorni switch { < 0 => "è scaduto", 0 => "scade oggi", 1 => "scade domani", _ => $"scade fra {giorni} giorni" };
                    // The English title does not change with the count. The English date is the
                    // UTC day, formatted without an explicit culture.
                    return Semplice(
                        "Zalvoro — il rimborso del recesso " + a.Riferimento + " " + quando,
                        "Il rimborso di un recesso " + quando, "A withdrawal refund is due",
                        new[]
                        {
                            "il rimborso del recesso dichiarato da " + a.Dato("nome") + " (" + a.Dato("email") + ") per l'acquisto " + a.Riferimento + " "
                                + "(" + a.Dato("prodotto") + ") " + quando + ": il termine è il " + Giorno(scade) + ".",
                            "Stato: " + a.Dato("stato") + ".",
                            "Il rimborso si fa da Stripe: il portale non lo esegue da solo. Quando Stripe lo conferma, il recesso si chiude da solo.",
                        },
                        "the refund for the withdrawal declared by " + a.Dato("email") + " for purchase " + a.Riferimento + " is due by " + scade.UtcDateTime.ToString("MMMM d, yyyy") + ". "
                            + "Refunds are made by the owner from Stripe.",
                        "Apri i recessi", "Open withdrawals",
                        "Se il rimborso non è dovuto, chiudi il recesso dal pannello con una nota.",
                        "If no refund is due, close the withdrawal from the panel with a note.",
                        sito + "/#area/acquisti", sito, azienda,
                        "Rimborso entro il " + Giorno(scade));
                }

                // Owner alert for a new payment dispute. The amount, dispute, charge and account
                // are taken from the notice data.
                case "contestazione-aperta":
                    // If the bank's reason is missing, 'non indicato' is printed, and a missing
                    // effect becomes an empty line. The reply sentence names a day only when
                    // rispondiEntro is present.
                    return Semplice(
                        "Zalvoro — pagamento contestato (" + a.Riferimento + ")",
                        "Un pagamento è stato contestato", "A payment has been disputed",
                        new[]
                        {
                            "un cliente ha contestato con la sua banca un pagamento di " + a.Dato("importo") + " € (contestazione " + a.Riferimento + ", "
                                + "incasso " + a.Dato("incasso") + ", conto " + a.Dato("cliente") + "). Motivo dichiarato dalla banca: " + (a.Dato("motivo") ?? "non indicato") + ".",
                            a.Dato("effetto") ?? "",
                            a.Data("rispondiEntro") is { } r
                                ? "Rispondi alla contestazione dalla dashboard di Stripe entro il " + Giorno(r) + ": senza risposta la contestazione si perde."
                                : "Rispondi alla contestazione dalla dashboard di Stripe: senza risposta la contestazione si perde.",
                        },
                        "a customer disputed a payment of EUR " + a.Dato("importo") + " with their bank (dispute " + a.Riferimento + "). Reply from the Stripe dashboard.",
                        "Apri i pagamenti", "Open payments",
                        "La voce è fra le sospese del pannello Pagamenti.",
                        "The entry is listed in the Payments panel.",
                        sito + "/#admin/pagamenti", sito, azienda,
                        "Contestazione di " + a.Dato("importo") + " €");

                // Closing of a dispute. The outcome word from 'esito' is reused in the subject,
                // title and preview, and the English text prefers 'esitoEn' when it is given.
                case "contestazione-chiusa":
                    // Any daChiudere value other than exactly 'no', including a missing one, keeps
                    // the wording that asks the owner to close the entry from the Payments panel.
                    return Semplice(
                        "Zalvoro — contestazione " + a.Dato("esito") + " (" + a.Riferimento + ")",
                        "Contestazione " + a.Dato("esito"), "Dispute closed",
                        new[]
                        {
                            "la contestazione " + a.Riferimento + " di " + a.Dato("importo") + " € (incasso " + a.Dato("incasso") + ", conto " + a.Dato("cliente") + ") è chiusa: " + a.Dato("esito") + ".",
                            a.Dato("effetto") ?? "",
                        },
                        "dispute " + a.Riferimento + " for EUR " + a.Dato("importo") + " is closed: " + (a.Dato("esitoEn") ?? a.Dato("esito")) + ".",
                        "Apri i pagamenti", "Open payments",
                        a.Dato("daChiudere") != "no"
                            ? "La voce è fra le sospese del pannello Pagamenti: si chiude da lì, con il documento emesso o con una nota."
                            : "È un'informazione: non c'è niente da chiudere a mano.",
                        a.Dato("daChiudere") != "no"
                            ? "The entry is listed in the Payments panel."
                            : "For your information: nothing to close by hand.",
                        sito + "/#admin/pagamenti", sito, azienda,
                        "Contestazione " + a.Dato("esito"));

                // Customer notice that a licence is suspended because its payment was disputed
                // with the card issuer.
                case "licenza-sospesa":
                    // The payment day is shown when 'pagato' is present; otherwise the text says
                    // 'tuo acquisto'. The product phrase is added only when conPlugin is not
                    // empty. The button leads to the site root.
                    return Semplice(
                        "Zalvoro — la tua licenza è sospesa",
                        "La tua licenza è sospesa", "Your licence is suspended",
                        new[]
                        {
                            "il pagamento di " + a.Dato("importo") + " € del "
                                + (a.Data("pagato") is { } p ? Giorno(p) : "tuo acquisto")
                                + (conPlugin.Length > 0 ? " per " + conPlugin : "")
                                + " è stato contestato presso la banca che ha emesso la carta.",
                            "Per questo motivo la licenza pagata con quell'incasso è sospesa finché la contestazione non è chiusa (condizioni generali, artt. 7.6 e 26.1, lett. c). Non è una revoca. Se la contestazione viene respinta, la licenza torna attiva da sola per il periodo pagato, e ti avvisiamo; se viene accolta e l'importo torna a te, la licenza è revocata e l'abbonamento si chiude.",
                            "Se la contestazione è un errore, o se c'è un problema che possiamo risolvere, scrivici a info@borealis.example: è la strada più rapida.",
                        },
                        "the payment of EUR " + a.Dato("importo") + " for your licence was disputed with the card issuer. The licence is suspended until the dispute is closed (general terms, art. 26.1 c). If this is a mistake, write to info@borealis.example.",
                        "Apri l'area riservata", "Open your account",
                        "I tuoi progetti e i tuoi dati restano sul tuo PC.",
                        "Your projects and data stay on your PC.",
                        percorso, sito, azienda, "Licenza sospesa per una contestazione del pagamento");

                // Customer notice that the suspension has ended. A missing 'perche' falls back to
                // saying that the payment dispute closed, and a missing 'scade' leaves out the end
                // day.
                case "licenza-riattivata":
                    return Semplice(
                        "Zalvoro — la tua licenza è di nuovo attiva",
                        "La tua licenza è di nuovo attiva", "Your licence is active again",
                        new[]
                        {
                            "la sospensione della tua licenza"
                                + (conPlugin.Length > 0 ? " (" + conPlugin + ")" : "")
                                + " è finita: " + (a.Dato("perche") ?? "la contestazione del pagamento si è chiusa") + ".",
                            a.Data("scade") is { } scadeLicenza
                                ? "La licenza è di nuovo attiva e vale fino al " + Giorno(scadeLicenza) + ", la fine del periodo pagato."
                                : "La licenza è di nuovo attiva per il periodo pagato.",
                            "Non devi fare niente: alla prossima apertura Zalvoro la ritrova valida.",
                        },
                        "the suspension of your licence has ended: the licence is active again for the period already paid. You do not need to do anything.",
                        "Apri l'area riservata", "Open your account",
                        "Se qualcosa non torna, scrivici a info@borealis.example.",
                        "If anything looks wrong, write to info@borealis.example.",
                        percorso, sito, azienda, "Licenza di nuovo attiva");

                // Owner notice that a renewal was charged while the licence was suspended for an
                // open dispute. It reports the facts and asks for no action.
                case "rinnovo-con-contestazione":
                    return Semplice(
                        "Zalvoro — rinnovo incassato con una contestazione aperta (" + a.Riferimento + ")",
                        "Rinnovo incassato con una contestazione aperta",
                        "Renewal charged while a dispute is open",
                        new[]
                        {
                            "Stripe ha incassato " + a.Dato("importo") + " € per il rinnovo dell'abbonamento di " + a.Dato("cliente")
                                + " (fattura Stripe " + a.Riferimento + "), "
                                + "mentre la licenza " + a.Dato("licenza") + " è sospesa per una contestazione ancora aperta.",
                            "Il rinnovo è stato trattato come gli altri: incasso registrato, fattura emessa con le regole solite, scadenza della licenza allungata. La licenza resta sospesa e l'abbonamento non è stato chiuso: niente di irreversibile.",
                            "Se la contestazione viene respinta, la licenza torna attiva con la scadenza già allungata. Se viene accolta, la licenza è revocata, l'abbonamento si chiude e questo rinnovo è da valutare per il rimborso a mano.",
                        },
                        "Stripe charged EUR " + a.Dato("importo") + " for a renewal (" + a.Riferimento + ") while the licence is suspended for an open dispute. "
                            + "The renewal was recorded normally; the licence stays suspended and the subscription was not cancelled.",
                        "Apri i pagamenti", "Open payments",
                        "Non serve fare niente adesso: è un'informazione.", "No action is needed now.",
                        sito + "/#admin/pagamenti", sito, azienda,
                        "Rinnovo di " + a.Dato("importo") + " € con contestazione aperta");

                // Owner alert that the restricted Stripe key lacks a read permission. 'cosa' and
                // 'permesso' have Italian fallbacks, while the English text uses 'cosaEn' and
                // prints the permission as given.
                case "stripe-permesso-mancante":
                    return Semplice(
                        "Zalvoro — alla chiave di Stripe manca un permesso",
                        "Alla chiave di Stripe manca un permesso",
                        "The Stripe key is missing a permission",
                        new[]
                        {
                            "il portale non ha potuto leggere da Stripe " + (a.Dato("cosa") ?? "un oggetto")
                                + ": la chiave ristretta non ha il permesso «" + (a.Dato("permesso") ?? "lettura") + "».",
                            a.Dato("effetto") ?? "",
                            "Aggiungi il permesso alla chiave dalla dashboard di Stripe (Developers → API keys → "
                                + "la chiave ristretta di Zalvoro): la chiave non cambia, e non serve riavviare. "
                                + "Questo avviso arriva una volta sola.",
                        },
                        "the portal could not read " + (a.Dato("cosaEn") ?? "an object") + " from Stripe: "
                            + "the restricted key lacks the «" + a.Dato("permesso") + "» permission. "
                            + "Add it from the Stripe dashboard.",
                        "Apri i pagamenti", "Open payments",
                        "Finché il permesso manca, questi eventi non si elaborano da soli: vanno guardati "
                            + "dalla dashboard di Stripe.",
                        "Until the permission is added these events are not processed automatically.",
                        sito + "/#admin/pagamenti", sito, azienda,
                        "Permesso mancante sulla chiave di Stripe");

                // Customer notice for a failed renewal charge. Its optional sentences appear only
                // for dates that are still in the future.
                case "pagamento-non-riuscito":
                {
                    // The retry and licence-end dates are kept only when strictly after adesso. A
                    // past or missing date becomes null and its sentence is left out, so the
                    // message never announces a retry day that has already passed.
                    var riprova = a.Data("riprova") is { } rp && rp > adesso ? rp : (DateTimeOffset?)null;
                    var fineLic = a.Data("fineLicenza") is { } fl && fl > adesso ? fl : (DateTimeOffset?)null;
                    // The first line always uses conPlugin. Without a 'voce' field it is empty,
                    // and the sentence ends with the colon followed by a full stop.
                    var righe = new List<string>
                    {
                        "non siamo riusciti ad addebitare il rinnovo del tuo abbonamento: " + conPlugin + ".",
                    };
                    // The lines keep a fixed order: the failure, the retry day if any, the card
                    // instruction, then the licence end if any.
                    if (riprova is { } rt)
                        righe.Add("Stripe riprova da solo il " + Giorno(rt) + ".");
                    righe.Add("Controlla o cambia la carta dall'area riservata, con «Carta e ricevute».");
                    if (fineLic is { } fln)
                        righe.Add("Intanto la licenza continua a funzionare fino al " + Giorno(fln) + ".");
                    return Semplice(
                        "Zalvoro — il pagamento del rinnovo non è riuscito", "Il pagamento del rinnovo non è riuscito",
                        "Your renewal payment failed", righe,
                        "we could not charge the renewal of your subscription (" + conPlugin + "). Please check your card in your account area.",
                        "Apri l'area riservata", "Open your account",
                        "Se hai già sistemato, ignora questo messaggio.", "If you have already fixed it, please ignore this message.",
                        percorso, sito, azienda, "Pagamento non riuscito · " + conPlugin);
                }

                // Customer reminder that the free trial ends. The subject and titles give a
                // relative day, and the body gives the exact day and time.
                case "prova-in-scadenza":
                {
                    // A missing end date falls back to now, which gives 'oggi' and 'today'.
                    var quando = a.Data("fine") ?? adesso;
                    // As in the withdrawal reminder, giorni counts Rome calendar days between now
                    // and the end.
                    var giorni = (InItalia(quando).Date - InItalia(adesso).Date).Days;
                    // A count of zero or less gives 'oggi', 1 gives 'domani', and 2 or more gives
                    // the full Italian day from Giorno.
                    var quandoIt = giorni switch
                    {
                        <= 0 => "oggi",
                        1 => "domani",
                        _ => "il " + Giorno(quando),
                    };
                    // The English relative day mirrors the Italian one. For later days it prints
                    // the month and day of the UTC date, with the invariant culture and no year.
                    var quandoEn = giorni switch
                    {
                        <= 0 => "today",
                        1 => "tomorrow",
                        _ => "on " + quando.UtcDateTime.ToString("MMMM d", CultureInfo.InvariantCulture),
                    };
                    // Il prezzo viene dal listino; se non c'è un'offerta in vendita, il
                    // messaggio rimanda al sito.
                    var offerta = OffertaDiZalvoro(Listino.Predefinito);
                    // The offer sentence comes from the default price list. When no matching entry
                    // exists, both languages fall back to saying that prices are on the website.
                    return Semplice(
                        "Zalvoro — la tua prova finisce " + quandoIt, "La tua prova finisce " + quandoIt, "Your trial ends " + quandoEn,
                        new[]
                        {
                            "la tua prova gratuita di Zalvoro finisce il " + GiornoEOra(quando) + ".",
                            "Per continuare a lavorare senza interruzioni, abbonati dall'area riservata: progetti, conversazioni e fonti restano sul tuo PC.",
                            offerta?.Italiano ?? "I prezzi sono sul sito.",
                            "L'AI la scegli tu: il tuo account, una tua API compatibile, l'AI gestita da Zalvoro a saldo oppure un'AI locale sul tuo PC.",
                            "Alla fine della prova non parte nessun addebito automatico.",
                        },
                        "your free Zalvoro trial ends on " + quando.UtcDateTime.ToString("MMMM d, yyyy") + " (UTC). "
                            + "Nothing is charged automatically. To keep working, subscribe from your account area. "
                            + (offerta?.English ?? "Prices are on the website.")
                            + " You choose the AI: your own account, your own compatible API, Zalvoro managed AI on prepaid balance, or a local AI on your PC.",
                        "Abbonati dall'area riservata", "Open your account",
                        "Se compri come privato, l'area riservata ti mostra il totale IVA inclusa prima del pagamento. L'abbonamento si disdice quando vuoi.",
                        "If you buy as a private customer, your account area shows the total including VAT before payment. You can cancel at any time.",
                        percorso, sito, azienda,
                        "La prova finisce il " + Giorno(quando));
                }

                // Customer confirmation of a cancellation. The end of the paid period is named
                // only when 'fine' is present, both in the body and in the preview.
                case "disdetta":
                {
                    var fine = a.Data("fine");
                    return Semplice(
                        "Zalvoro — disdetta confermata", "Disdetta confermata", "Cancellation confirmed",
                        new[]
                        {
                            "abbiamo registrato la disdetta del tuo abbonamento: " + conPlugin + ". Non si rinnova più.",
                            fine is { } f ? "Resta attivo fino al " + Giorno(f) + ", la fine del periodo già pagato." : "Resta attivo fino alla fine del periodo già pagato.",
                            "Se cambi idea, ritira la disdetta dall'area riservata prima di quel giorno.",
                        },
                        "we have recorded the cancellation of your subscription (" + conPlugin + "). It stays active until the end of the period already paid.",
                        "Apri l'area riservata", "Open your account",
                        "Non ti addebitiamo altro per questo abbonamento.", "Nothing else will be charged for this subscription.",
                        percorso, sito, azienda, fine is { } fa ? "Disdetta confermata · attivo fino al " + Giorno(fa) : "Disdetta confermata");
                }

                case "scatola-scaduta":
                {
                    DateTimeOffset scadeScatola = a.Data("scade") ?? adesso,
                                   chiusura     = a.Data("ferma") ?? scadeScatola;
                    string piva = a.Dato("intestatario") is { } cliente ? $" ({cliente})" : "";

                    return Semplice(
                        "Zalvoro — la licenza della scatola di teleassistenza è scaduta",
                        "La licenza della scatola è scaduta", "Your remote-assistance box licence has expired",
                        new[] { $"la licenza della tua scatola di teleassistenza{piva} è scaduta il {Giorno(scadeScatola)}.",
                                chiusura > adesso
                                    ? "La scatola funziona ancora fino al " + Giorno(chiusura) + ". Poi l'assistenza remota attraverso la scatola si chiude."
                                    : "L'assistenza remota attraverso la scatola è chiusa.",
                                "Se vuoi continuare, compra un nuovo anno dall'area riservata." },
                        $"the licence of your remote-assistance box expired on {scadeScatola.UtcDateTime:MMMM d, yyyy}. To keep using it, buy a new year from your account area.",
                        "Apri l'area riservata", "Open your account",
                        "La scatola non tocca l'impianto: si chiude solo la strada per il tecnico.",
                        "The box does not touch the plant: only the technician's access is closed.",
                        percorso, sito, azienda,
                        $"Licenza della scatola scaduta il {Giorno(scadeScatola)}");
                }

                default:
                    // The unknown type is quoted in the message and the parameter name is
                    // attached, so the caller can tell which notice failed.
                    throw new ArgumentException("Avviso di tipo «" + a.Tipo + "» sconosciuto.", nameof(a));
            }
        }

        /// <summary>La frase sul prezzo negli avvisi, tratta dal listino: la prima voce
        /// mensile in abbonamento di Zalvoro che si può comprare. Senza una voce così,
        /// null.</summary>
        public static (string Italiano, string English)? OffertaDiZalvoro(Listino listino)
        {
            // Takes the first entry in list order that meets all of these tests: not null, belongs
            // to the product, is a subscription billed per 'mese', is on sale and is open to new
            // purchases. Later matching entries are ignored.
            var offerta = listino.Voci.FirstOrDefault(x => x is not null && x.Prodotto == "Zalvoro" && x.Abbonamento
                && x.Intervallo == "mese" && x.Vendibile && x.NuoviAcquisti);
            // Italian price text. Whole euros drop the decimals, so 2900 cents gives '29 €', while
            // 2950 gives '29,50 €' with the Italian comma.
            string italiano(long centesimi) => centesimi % 100 == 0
                ? $"{centesimi / 100} €"
                : ((decimal)centesimi / 100m).ToString("0.00", Italiano) + " €";
            // English price text puts the euro sign first and uses a dot: 2900 gives '€29' and
            // 2950 gives '€29.50'.
            string inglese(long centesimi) => centesimi % 100 == 0
                ? $"€{centesimi / 100}"
                : "€" + ((decimal)centesimi / 100m).ToString("0.00", CultureInfo.InvariantCulture);

            // With no matching entry the method returns null, and callers fall back to pointing at
            // the website.
            if (offerta is null) return null;
            // Dieci euro di saldo AI per postazione.
            const long saldoAi = 10;

            // The launch clause is added only when Lancio exists and its PrimoMese flag is true,
            // and its price is formatted the same way. With 2900 and a launch price of 900, the
            // Italian sentence says the product costs '29 € + IVA' a month per seat, and '9 € +
            // IVA' for the first month of the account's first paid activation.
            return ($"Zalvoro costa {italiano(offerta.Centesimi)} + IVA al mese per postazione"
                        + $"{(offerta.Lancio is { PrimoMese: true } lancio ? $"; alla prima attivazione a pagamento del conto il primo mese costa {italiano(lancio.Centesimi)} + IVA" : "")}. "
                        + $"Ogni mese pagato comprende {saldoAi} € di saldo AI per postazione.",
                    $"Zalvoro is {inglese(offerta.Centesimi)} + VAT per month per seat"
                        + $"{(offerta.Lancio is { PrimoMese: true } lancioEn ? $", {inglese(lancioEn.Centesimi)} + VAT for the first month on the account's first paid activation" : "")}, "
                        + $"with €{saldoAi} of AI balance per seat included in every paid month.");
        }

        // ----- Impalcatura comune ------------------------------------------------------

        /// <summary>La forma comune dei messaggi: titolo, le righe del testo, un pulsante,
        /// una nota e il recapito; in testo semplice e in HTML.</summary>
        private static Messaggio Semplice(
            string oggetto,
            string titoloIt, string titoloEn,
            IReadOnlyList<string> righeIt, string en,
            string pulsanteIt, string pulsanteEn,
            string notaIt, string notaEn,
            string collegamento, string sito, DatiAzienda azienda,
            string anteprima)
        {
            // The Italian plain text is the greeting, each line on its own line, the note, and the
            // link labelled as the account area. The label stays the same when the link points to
            // an owner or purchases anchor.
            var it = new StringBuilder();
            it.AppendLine("Ciao,");
            it.AppendLine();
            // Empty strings among the lines, such as those the callers produce with '?? ""',
            // become blank lines here and extra spaces in the HTML paragraph.
            foreach (var r in righeIt) it.AppendLine(r);
            it.AppendLine();
            it.AppendLine(notaIt);
            it.AppendLine();
            it.AppendLine($"Area riservata: {collegamento}");

            // The English plain text holds only the greeting and the single summary string. The
            // English button label and note appear only in the HTML.
            var enSb = new StringBuilder();
            enSb.AppendLine("Hello,");
            enSb.AppendLine();
            enSb.AppendLine(en);

            // In HTML, every Italian line is encoded and the lines are joined with single spaces
            // into one paragraph. The English summary is encoded as well, because Html inserts
            // bodies as raw markup.
            return new Messaggio(oggetto,
                Impagina(it.ToString(), enSb.ToString(), azienda),
                Html(titoloIt, titoloEn,
                     string.Join(" ", righeIt.Select(E)),
                     E(en),
                     pulsanteIt, pulsanteEn, notaIt, notaEn,
                     collegamento, sito, azienda, anteprima));
        }

        // ----- Date in orario italiano ---------------------------------------------------

        /// <summary>La data nel fuso di Roma; se il fuso non si trova, in UTC.</summary>
        private static DateTimeOffset InItalia(DateTimeOffset d)
        {
            // The Europe/Rome zone is looked up by its IANA id on every call. Only zone lookup
            // errors are caught; any other exception still reaches the caller.
            try
            {
                return TimeZoneInfo.ConvertTime(d, TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome"));
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                // Without the zone, the instant is shown in UTC, so times near midnight can fall
                // on a different day than in Rome. An instant at 23:30 UTC is already the next day
                // there.
                return d.ToUniversalTime();
            }
        }

        /// <summary>
        /// Day, Italian month name and year in Rome time. Every Italian deadline and end date in
        /// the notices is printed this way.
        /// </summary>
        private static string Giorno(DateTimeOffset d) => InItalia(d).ToString("d MMMM yyyy", Italiano);
        /// <summary>Giorno e ora in italiano, a 24 ore.</summary>
        private static string GiornoEOra(DateTimeOffset d) => InItalia(d).ToString("d MMMM yyyy 'alle' HH:mm", Italiano);
        // ----- Impalcatura: testo semplice ---------------------------------------------

        private static string Impagina(string it, string en, DatiAzienda azienda)
        {
            // The Italian and English texts are appended as given. Each already ends with a
            // newline, so the AppendLine that follows leaves one blank line before the closing.
            var s = new StringBuilder();
            s.Append(it);
            s.AppendLine();
            s.AppendLine("Un saluto,");
            // Both signatures come from Firma, so they match the HTML signature and use the fixed
            // fallback name when azienda is null.
            s.AppendLine(Firma(azienda));
            s.AppendLine();
            s.AppendLine("----------------------------------------------------------------------");
            s.AppendLine();
            s.Append(en);
            s.AppendLine();
            s.AppendLine("Kind regards,");
            s.AppendLine(Firma(azienda));
            s.AppendLine();
            s.AppendLine("----------------------------------------------------------------------");
            s.AppendLine();
            // Both disclaimers follow the second rule, in the same order as in the HTML footer.
            s.AppendLine(DisclaimerIt(azienda));
            s.AppendLine();
            s.AppendLine(DisclaimerEn(azienda));
            return s.ToString();
        }

        /// <summary>
        /// A null azienda gives the fixed fallback name. That name is used in the signatures and,
        /// through FirmaAFineFrase, inside the disclaimers.
        /// </summary>
        private static string Firma(DatiAzienda azienda)
            => azienda?.Denominazione ?? "Borealis Studio";

        /// <summary>La firma senza il punto in coda, per metterla a fine frase.</summary>
        private static string FirmaAFineFrase(DatiAzienda azienda)
            => Firma(azienda).TrimEnd('.');

        /// <summary>
        /// Builds the company line for the HTML footer from the name, the optional address and the
        /// VAT number, joined with a middle dot.
        /// </summary>
        private static string RigaAzienda(DatiAzienda a)
        {
            // A null company yields an empty string, and Html takes that as the signal to leave
            // out the footer line.
            if (a is null) return "";
            var parti = new List<string> { a.Denominazione };
            // The address part is added only when Indirizzo is not blank. Postcode, town and
            // province are printed as they are, and Trim removes the trailing space that an empty
            // province leaves.
            if (!string.IsNullOrWhiteSpace(a.Indirizzo))
                parti.Add($"{a.Indirizzo}, {a.Cap} {a.Comune} {a.Provincia}".Trim());
            if (!string.IsNullOrWhiteSpace(a.PartitaIva))
                parti.Add("P. IVA " + a.PartitaIva);
            // With all three parts, the result reads 'Name · Address, CAP Town PR · P. IVA
            // number'. With only the name, it is just the name.
            return string.Join(" · ", parti);
        }

        /// <summary>Il disclaimer in fondo a ogni email: riservatezza, destinatario errato
        /// e titolare del trattamento dei dati (GDPR).</summary>
        private static string DisclaimerIt(DatiAzienda a)
            => "Messaggio generato automaticamente. Le informazioni contenute sono riservate e "
                + "destinate al solo destinatario: se lo hai ricevuto per errore, cancellalo e "
                + "avvisa il mittente. È vietata la diffusione o la copia a terzi. "
                + "I dati personali sono trattati secondo il Regolamento (UE) 2016/679; "
                + "titolare del trattamento: " + FirmaAFineFrase(a) + ".";

        /// <summary>
        /// English counterpart of DisclaimerIt. It takes the same name ending from FirmaAFineFrase,
        /// so the sentence ends with a single full stop even when the name itself ends with a dot.
        /// </summary>
        private static string DisclaimerEn(DatiAzienda a)
            => "This is an automated message. The information it contains is confidential and "
                + "intended solely for the addressee: if you received it by mistake, please "
                + "delete it and notify the sender. Any disclosure or copying to third parties "
                + "is prohibited. Personal data is processed under Regulation (EU) 2016/679; "
                + "data controller: " + FirmaAFineFrase(a) + ".";

        /// <summary>
        /// HTML-encoding helper applied to the values placed inside text or attributes. Bodies
        /// passed to Html are the exception and must arrive already prepared as markup.
        /// </summary>
        private static string E(string s) => WebUtility.HtmlEncode(s);

        // ----- Impalcatura: HTML scuro -------------------------------------------------

        /// <summary>Un'email in HTML: intestazione, un blocco in italiano e uno in inglese,
        /// ciascuno con il suo pulsante, e sotto recapiti e disclaimer. Tabelle e CSS in
        /// linea, come vogliono i programmi di posta.</summary>
        private static string Html(
            string titoloIt, string titoloEn,
            string corpoIt, string corpoEn,
            string pulsanteIt, string pulsanteEn,
            string notaIt, string notaEn,
            string collegamento, string sito, DatiAzienda azienda, string anteprima)
        {
            // The button is a one-cell table. Both the cell and the link are filled with Oro, so
            // the colour still shows in clients that drop one of the two styles. The function
            // captures collegamento, so both language buttons lead to the same address and only
            // the label changes.
            string Pulsante(string etichetta) => $"<table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" align=\"center\">\n"
                + $"  <tr><td align=\"center\" bgcolor=\"{Oro}\" style=\"background-color:{Oro};border-radius:10px;\">\n"
                + $"    <a href=\"{E(collegamento)}\" style=\"display:inline-block;padding:14px 30px;font-family:{Carattere};font-size:16px;font-weight:700;background-color:{Oro};color:{Fondo};text-decoration:none;border-radius:10px;\">{E(etichetta)}</a>\n"
                + "  </td></tr>\n"
                + "</table>";

            // Computed once so the footer can check its length and leave out the paragraph when
            // there is no company line.
            var azi = RigaAzienda(azienda);
            // The page is built as one string: the hidden preview, the header with image and text
            // wordmark, the Italian block with button, note, fallback link and signature, a
            // separator, then the English block without a fallback link. Last comes the footer
            // with the company line, the disclaimers and the site address shown without its
            // scheme. Titles, notes, labels, links and the preview are encoded here, while corpoIt
            // and corpoEn go in raw.
            return "<!DOCTYPE html>\n"
                + "<html lang=\"it\">\n"
                + "<head>\n"
                + "<meta charset=\"utf-8\">\n"
                + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n"
                + "<meta name=\"color-scheme\" content=\"dark\">\n"
                + "<meta name=\"supported-color-schemes\" content=\"dark\">\n"
                + "<title>Zalvoro</title>\n"
                + "</head>\n"
                + $"<body bgcolor=\"{Fondo}\" style=\"margin:0;padding:0;background-color:{Fondo};color:{Testo};\">\n"
                + "\n"
                + "<!-- L'anteprima nella lista dei messaggi. Senza, i programmi di posta ci mettono la\n"
                + "     prima riga del corpo, che qui sarebbe «Italiano». -->\n"
                + $"<div style=\"display:none;max-height:0;overflow:hidden;opacity:0;\">{E(anteprima)}</div>\n"
                + "\n"
                + $"<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" bgcolor=\"{Fondo}\" style=\"background-color:{Fondo};\">\n"
                + "  <tr><td align=\"center\" style=\"padding:26px 12px;\">\n"
                + "\n"
                + $"    <table role=\"presentation\" width=\"600\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" bgcolor=\"{Carta}\" style=\"width:100%;max-width:600px;background-color:{Carta};color:{Testo};border:1px solid {Bordo};border-radius:14px;\">\n"
                + "\n"
                + "      <!-- Il marchio è scritto, non disegnato: al primo messaggio da un mittente\n"
                + "           sconosciuto le immagini sono bloccate quasi sempre, e un'intestazione che\n"
                + "           senza immagini resta vuota è un'intestazione che non c'è. L'emblema è un\n"
                + "           di più, e se manca non manca niente. -->\n"
                + "      <tr><td align=\"center\" style=\"padding:26px 24px 18px;\">\n"
                + $"        <img src=\"{E(sito)}/logo-zalvoro-emblem.png\" width=\"44\" height=\"44\" alt=\"\" style=\"display:block;border:0;width:44px;height:44px;margin:0 auto 10px;\">\n"
                + $"        <div style=\"font-family:{Carattere};font-size:23px;font-weight:700;letter-spacing:4px;color:{Oro};\">ZALVORO</div>\n"
                + $"        <div style=\"font-family:{Carattere};font-size:11px;letter-spacing:2.5px;color:{Tenue};padding-top:3px;\">AI PLC</div>\n"
                + "      </td></tr>\n"
                + "\n"
                + $"      <tr><td style=\"padding:0 32px;\"><div style=\"border-top:2px solid {Oro};\"></div></td></tr>\n"
                + "\n"
                + $"      <tr><td style=\"padding:26px 32px 6px;font-family:{Carattere};color:{Testo};\">\n"
                + $"        <p style=\"margin:0 0 6px;font-size:12px;letter-spacing:1.4px;text-transform:uppercase;color:{Tenue};\">Italiano</p>\n"
                + $"        <h1 style=\"margin:0 0 12px;font-size:21px;line-height:1.3;color:{Testo};\">{E(titoloIt)}</h1>\n"
                + "        <p style=\"margin:0 0 6px;font-size:15px;line-height:1.6;\">Ciao,</p>\n"
                + $"        <p style=\"margin:0 0 20px;font-size:15px;line-height:1.6;\">{corpoIt}</p>\n"
                + "      </td></tr>\n"
                + "\n"
                + $"      <tr><td align=\"center\" style=\"padding:0 32px 18px;\">{Pulsante(pulsanteIt)}</td></tr>\n"
                + "\n"
                + $"      <tr><td style=\"padding:0 32px 22px;font-family:{Carattere};\">\n"
                + $"        <p style=\"margin:0 0 10px;font-size:13px;line-height:1.6;color:{Tenue};\">{E(notaIt)}</p>\n"
                + $"        <p style=\"margin:0 0 4px;font-size:12px;color:{Tenue};\">Se il pulsante non funziona, copia questo indirizzo:</p>\n"
                + $"        <p style=\"margin:0;font-size:12px;line-height:1.5;word-break:break-all;\"><a href=\"{E(collegamento)}\" style=\"color:{OroChiaro};\">{E(collegamento)}</a></p>\n"
                + $"        <p style=\"margin:18px 0 0;font-size:15px;line-height:1.6;color:{Testo};\">Un saluto,<br><strong>{E(Firma(azienda))}</strong></p>\n"
                + "      </td></tr>\n"
                + "\n"
                + $"      <tr><td style=\"padding:0 32px;\"><div style=\"border-top:1px solid {Bordo};\"></div></td></tr>\n"
                + "\n"
                + $"      <tr><td style=\"padding:26px 32px 6px;font-family:{Carattere};color:{Testo};\">\n"
                + $"        <p style=\"margin:0 0 6px;font-size:12px;letter-spacing:1.4px;text-transform:uppercase;color:{Tenue};\">English</p>\n"
                + $"        <h2 style=\"margin:0 0 12px;font-size:19px;line-height:1.3;color:{Testo};\">{E(titoloEn)}</h2>\n"
                + "        <p style=\"margin:0 0 6px;font-size:15px;line-height:1.6;\">Hello,</p>\n"
                + $"        <p style=\"margin:0 0 20px;font-size:15px;line-height:1.6;\">{corpoEn}</p>\n"
                + "      </td></tr>\n"
                + "\n"
                + $"      <tr><td align=\"center\" style=\"padding:0 32px 18px;\">{Pulsante(pulsanteEn)}</td></tr>\n"
                + "\n"
                + $"      <tr><td style=\"padding:0 32px 26px;font-family:{Carattere};\">\n"
                + $"        <p style=\"margin:0 0 10px;font-size:13px;line-height:1.6;color:{Tenue};\">{E(notaEn)}</p>\n"
                + $"        <p style=\"margin:18px 0 0;font-size:15px;line-height:1.6;color:{Testo};\">Kind regards,<br><strong>{E(Firma(azienda))}</strong></p>\n"
                + "      </td></tr>\n"
                + "\n"
                + $"      <tr><td bgcolor=\"{Fondo}\" style=\"background-color:{Fondo};padding:20px 32px;border-top:1px solid {Bordo};border-radius:0 0 13px 13px;font-family:{Carattere};\">\n"
                + $"        {(azi.Length > 0 ? $"<p style=\"margin:0 0 10px;font-size:11.5px;color:{Tenue};\">{E(azi)}</p>" : "")}\n"
                + $"        <p style=\"margin:0 0 10px;font-size:11px;line-height:1.55;color:{Tenue};\">{E(DisclaimerIt(azienda))}</p>\n"
                + $"        <p style=\"margin:0 0 12px;font-size:11px;line-height:1.55;color:{Tenue};\">{E(DisclaimerEn(azienda))}</p>\n"
                + $"        <p style=\"margin:0;font-size:11.5px;\"><a href=\"{E(sito)}\" style=\"color:{Tenue};\">{E(sito.Replace("https://", "").Replace("http://", ""))}</a></p>\n"
                + "      </td></tr>\n"
                + "\n"
                + "    </table>\n"
                + "\n"
                + "  </td></tr>\n"
                + "</table>\n"
                + "</body>\n"
                + "</html>";
        }
    }
}

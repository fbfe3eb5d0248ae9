/*
 * Builds the bilingual emails that the commerce side sends, each one a Messaggio made of a
 * subject, a plain-text body and an HTML body. Every public builder writes an Italian block and an
 * English block. The plain-text pair goes to Impagina, which adds signatures, separators and the
 * two disclaimers. The HTML pieces go to Html, which lays out a 600 px table with one button per
 * language. Short notices go through Semplice, so they share that same frame. Dates shown to the
 * reader pass through InItalia to get Rome time. Text placed in HTML is encoded with E, except the
 * two body strings, which callers must pass already encoded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Keeps no mutable state: the only static members are the constants and a read-only culture, so
/// the builders don't depend on each other or on the order they are called in.
/// </summary>
public static class Messaggi
{
    /* La palette dei messaggi: fondo scuro, carta grigia e oro. */
    private const string Fondo = "#181818", Carta = "#242424", Oro = "#bd9552", OroChiaro = "#dbb262",
                         Testo = "#f3f3f3", Tenue = "#b0b0b0", Bordo = "#414141",
                         Carattere = "'Segoe UI',Roboto,Helvetica,Arial,sans-serif";

    /* I nomi dei mesi in italiano, qualunque sia la cultura del sistema. */
    private static readonly CultureInfo Italiano = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>
    /// In the plain text the link sits alone after a blank line, below each language's paragraph.
    /// In HTML it becomes the button and the copyable address, and the empty notes leave the note
    /// paragraph empty. The 30-minute validity is fixed wording and is not read from any value
    /// here.
    /// </summary>
    public static Messaggio RecuperaPassword(string collegamento, string sito, DatiAzienda azienda) => new(
        "Zalvoro — recupera la password / reset your password",
        Impagina(
            "Hai richiesto una nuova password per Zalvoro. Il link vale 30 minuti e si usa una sola volta. " +
            "Se non sei stato tu, ignora questa email: la password attuale resta valida.\n\n" + collegamento,
            "You requested a new Zalvoro password. This link expires in 30 minutes and can be used once. " +
            "If you did not request it, ignore this email: your current password remains valid.\n\n" + collegamento,
            azienda),
        Html(titoloIt: "Scegli una nuova password", titoloEn: "Choose a new password",
            corpoIt: "Hai richiesto una nuova password per Zalvoro. Il link vale 30 minuti e si usa una sola volta. " +
                     "Se non sei stato tu, ignora questa email: la password attuale resta valida.",
            corpoEn: "You requested a new Zalvoro password. This link expires in 30 minutes and can be used once. " +
                     "If you did not request it, ignore this email: your current password remains valid.",
            pulsanteIt: "Reimposta la password", pulsanteEn: "Reset password",
            notaIt: "", notaEn: "", collegamento, sito, azienda, "Il tuo link per recuperare l'accesso a Zalvoro"));

    /// <summary>
    /// Il messaggio dopo la registrazione: senza un clic su questo collegamento l'indirizzo non risulta
    /// confermato. Verso l'esterno l'azione resta «conferma il tuo indirizzo». `rinvio` cambia solo il
    /// contorno, per chi chiede di nuovo il collegamento; senza crediti di prova il messaggio non li nomina.
    /// </summary>
    public static Messaggio ConfermaIndirizzo(string collegamento, int crediti, string sito, DatiAzienda azienda, bool rinvio = false)
    {
        // Any count of zero or less picks the wording with no credits. For example crediti = 50
        // gives «i 50 crediti di prova», while crediti = 0 gives only the request to confirm the
        // address.
        bool accredito = crediti > 0;

        // The Italian plain body depends on two flags: rinvio changes the opening line and the
        // validity line, and accredito changes the request line.
        var it = new StringBuilder();
        it.AppendLine("Ciao,");
        it.AppendLine();
        it.AppendLine(rinvio ? "ecco di nuovo il collegamento per confermare questo indirizzo." : "benvenuto in Zalvoro.");
        it.AppendLine();
        it.AppendLine(accredito
            ? $"Per ricevere i {crediti} crediti di prova, conferma che questo indirizzo è tuo:"
            : "Per confermare che questo indirizzo è tuo, apri questo collegamento:");
        it.AppendLine();
        it.AppendLine(collegamento);
        it.AppendLine();
        it.AppendLine(rinvio
            ? "Il collegamento vale 24 ore e quello di prima non è più valido."
            : "Il collegamento vale 24 ore.");
        it.AppendLine("Se non ti sei iscritto tu, ignora questo messaggio: senza aprire il collegamento non succede niente.");

        // The English body mirrors the Italian one line by line, with the same two flags choosing
        // the same variants.
        var en = new StringBuilder();
        en.AppendLine("Hello,");
        en.AppendLine();
        en.AppendLine(rinvio ? "here is the confirmation link for this address again." : "welcome to Zalvoro.");
        en.AppendLine();
        en.AppendLine(accredito
            ? $"To receive your {crediti} trial credits, confirm that this address is yours:"
            : "To confirm that this address is yours, open this link:");
        en.AppendLine();
        en.AppendLine(collegamento);
        en.AppendLine();
        en.AppendLine(rinvio ? "The link is valid for 24 hours; the previous one no longer works." : "The link is valid for 24 hours.");
        en.AppendLine("If you did not sign up, please ignore this message: nothing happens unless the link is opened.");

        // corpoIt and corpoEn carry a raw <strong> and are placed in the HTML unencoded. This
        // works because crediti is an int, so the interpolated value cannot add markup.
        return new Messaggio(
            "Zalvoro — conferma il tuo indirizzo / confirm your address",
            Impagina(it.ToString(), en.ToString(), azienda),
            Html(
                titoloIt: rinvio ? "Ecco di nuovo il collegamento" : "Benvenuto in Zalvoro",
                titoloEn: rinvio ? "Here is the link again" : "Welcome to Zalvoro",
                corpoIt: accredito
                    ? $"Conferma che questo indirizzo è tuo e i <strong>{crediti} crediti di prova</strong> finiscono subito sul tuo conto."
                    : "Conferma che questo indirizzo è tuo.",
                corpoEn: accredito
                    ? $"Confirm that this address is yours and your <strong>{crediti} trial credits</strong> will be added to your account right away."
                    : "Confirm that this address is yours.",
                pulsanteIt: "Conferma il mio indirizzo",
                pulsanteEn: "Confirm my address",
                notaIt: (rinvio ? "Il collegamento vale 24 ore e quello di prima non è più valido. " : "Il collegamento vale 24 ore. ") +
                        "Se non ti sei iscritto tu, ignora questo messaggio: senza aprire il collegamento non succede niente.",
                notaEn: (rinvio ? "The link is valid for 24 hours; the previous one no longer works. " : "The link is valid for 24 hours. ") +
                        "If you did not sign up, please ignore this message: nothing happens unless the link is opened.",
                collegamento, sito, azienda,
                accredito
                    ? $"Conferma il tuo indirizzo e ricevi {crediti} crediti di prova · Confirm your address to get {crediti} trial credits"
                    : "Conferma il tuo indirizzo · Confirm your address"));
    }

    /// <summary>
    /// Il messaggio con il codice che approva le condizioni. Senza clausole da approvare (i privati) è un
    /// messaggio breve; con le clausole dell'art. 33 il codice vale come loro approvazione specifica per iscritto.
    /// </summary>
    public static Messaggio CodiceAccettazione(string codice, TestoLegale condizioni, int clausole,
                                               string sito, DatiAzienda azienda)
    {
        // With no clauses to approve, a short consumer message is built through Semplice. Its
        // button points to sito + condizioni.Percorso, the same page the longer branch links to.
        if (clausole == 0)
        {
            return Semplice(
                $"Zalvoro — codice per accettare le condizioni: {codice}",
                $"Il tuo codice: {codice}", $"Your code: {codice}",
                new[] { $"Conferma nell'area riservata le condizioni per i privati, versione {condizioni.Versione}, con il codice {codice}.",
                        $"Il codice vale 15 minuti. Per gli acquisti mantieni il recesso di 14 giorni anche dopo l'attivazione." },
                $"Confirm the consumer terms, version {condizioni.Versione}, with code {codice}. " +
                $"Valid for 15 minutes. Your 14-day withdrawal right remains available after activation.",
                "Leggi le condizioni", "Read the terms",
                "Se non hai richiesto il codice, ignora questa email.", "If you did not request this code, ignore this email.",
                sito + condizioni.Percorso, sito, azienda,
                "Conferma delle condizioni per i privati");
        }

        // The cast truncates toward zero, so a code lifetime of 15.9 minutes is printed as 15. The
        // same number feeds the Italian text, the English text, the HTML note and the preview.
        int minuti = (int)Accettazioni.DurataCodice.TotalMinutes;
        // The two parts are joined with no separator, so any slash between host and path must
        // already be in one of them.
        string collegamento = sito + condizioni.Percorso;

        // The code goes on a line of its own, indented four spaces, so it can be picked out in a
        // plain-text reader. The attempt limit comes from Accettazioni.TentativiMassimi, the same
        // source as the lifetime.
        var it = new StringBuilder();
        it.AppendLine("Ciao,");
        it.AppendLine();
        it.AppendLine($"questo è il codice per accettare le condizioni generali di Zalvoro (versione {condizioni.Versione} del {condizioni.Data}) " +
                      $"e approvare una per una le {clausole} clausole dell'art. 33:");
        it.AppendLine();
        it.AppendLine($"    {codice}");
        it.AppendLine();
        it.AppendLine($"Scrivilo nell'area riservata, dove l'hai chiesto. Vale {minuti} minuti e si può sbagliare al massimo {Accettazioni.TentativiMassimi} volte. " +
                      "Digitarlo è la tua firma elettronica: vale come approvazione specifica per iscritto delle clausole (artt. 1341 e 1342 del codice civile).");
        it.AppendLine();
        it.AppendLine($"Il testo delle condizioni: {collegamento}");
        it.AppendLine("Se non l'hai chiesto tu, ignora questo messaggio: senza il codice non si accetta niente.");

        // The English part is deliberately brief: it gives the code and its lifetime and says the
        // terms exist only in Italian.
        var en = new StringBuilder();
        en.AppendLine("Hello,");
        en.AppendLine();
        en.AppendLine($"this is your one-time code to accept Zalvoro' general terms (version {condizioni.Versione}), which are in Italian: {codice}");
        en.AppendLine($"It is valid for {minuti} minutes. If you did not ask for it, please ignore this message.");

        // The body is inserted into the HTML without encoding, so Versione and Data are encoded
        // here with E, while clausole is an int and needs no encoding.
        return new Messaggio(
            $"Zalvoro — codice per accettare le condizioni: {codice}",
            Impagina(it.ToString(), en.ToString(), azienda),
            Html(
                titoloIt: $"Il tuo codice: {codice}",
                titoloEn: $"Your code: {codice}",
                corpoIt: $"Scrivilo nell'area riservata per accettare le condizioni generali (versione {E(condizioni.Versione)} " +
                         $"del {E(condizioni.Data)}) e approvare una per una le <strong>{clausole} clausole dell'art. 33</strong>. " +
                         "Digitarlo è la tua firma elettronica.",
                corpoEn: $"Type it in your account area to accept Zalvoro' general terms. They are in Italian.",
                pulsanteIt: "Leggi le condizioni", pulsanteEn: "Read the terms",
                notaIt:  $"Il codice vale {minuti} minuti e si può sbagliare al massimo {Accettazioni.TentativiMassimi} volte. " +
                         "Se non l'hai chiesto tu, ignora questo messaggio: senza il codice non si accetta niente.",
                notaEn:  $"The code is valid for {minuti} minutes. If you did not ask for it, please ignore this message.",
                collegamento, sito, azienda, $"Codice {codice} · valido {minuti} minuti"));
    }

    /// <summary>
    /// Il messaggio definitivo dopo l'accettazione: nella versione testuale riporta per intero il testo
    /// accettato, non solo il link; la versione HTML rimanda al testo e riporta l'impronta SHA-256.
    /// </summary>
    public static Messaggio AccettazioneConfermata(Accettazione accettazione, TestoLegale condizioni,
                                                   IReadOnlyList<ClausolaDaApprovare> clausole, string sito, DatiAzienda azienda,
                                                   bool puoPagare = false)
    {
        // Non-professional acceptances get the short format plus the full terms appended to the
        // plain text. Professional ones go on to the long message with each approved clause
        // written out.
        if (!accettazione.Professionista)
        {
            var categoria = Semplice(
                "Zalvoro — condizioni generali " + condizioni.Versione + " accettate",
                "Condizioni accettate come privato", "Consumer terms accepted",
                new[] { "Hai confermato le condizioni versione " + condizioni.Versione + " con il codice ricevuto per email.",
                        "Impronta SHA-256: " + accettazione.ImprontaCondizioni + ".",
                        "Puoi attivare la prova gratuita. Gli acquisti online per i privati sono disponibili in Italia.",
                        "Per recedere da un acquisto entro 14 giorni, anche dopo l'attivazione, scrivi a info@altevan.net. " +
                        "Rimborso integrale entro 14 giorni dalla richiesta.",
                        "Modulo di recesso: " + sito + "/legale/modulo-di-recesso" },
                "Your consumer terms have been confirmed. Your 14-day withdrawal right remains available after activation. " +
                "Contact info@altevan.net to withdraw. The full accepted Italian terms are in the text version of this email.",
                "Leggi le condizioni", "Read the terms",
                "Conserva questa email con il testo accettato.",
                "Keep this email with the accepted terms.",
                sito + condizioni.Percorso, sito, azienda,
                "Condizioni per i privati confermate");
            // The with expression copies the message and replaces only Testo. The HTML keeps just
            // the link and the fingerprint, while the plain text ends with the whole Markdown of
            // the terms, unchanged, after two newlines.
            return categoria with { Testo = categoria.Testo + "\n\n" + condizioni.Markdown };
        }

        // This is the same terms link used by the button, the copyable address and the closing
        // sentence of the Italian text.
        string collegamento = sito + condizioni.Percorso;
        // If ConfermataIl is null, the timestamp becomes an empty string and the sentence starts
        // «il  hai accettato». The 'UTC' is literal text after the value's own clock time, with no
        // conversion here and invariant digits.
        string momento = accettazione.ConfermataIl?.ToString("dd/MM/yyyy HH:mm 'UTC'", CultureInfo.InvariantCulture) ?? "";

        var it = new StringBuilder();
        it.AppendLine("Ciao,");
        it.AppendLine();
        // The fingerprint and the version both appear in this sentence so that the text records
        // which terms were accepted. puoPagare only picks the closing: buy directly, or ask by
        // email for an offer.
        it.AppendLine($"il {momento} hai accettato le condizioni generali di Zalvoro, versione {condizioni.Versione} del {condizioni.Data} " +
                      $"(impronta SHA-256 {accettazione.ImprontaCondizioni}), e hai approvato specificamente, con il codice monouso, " +
                      $"le {accettazione.Clausole.Count} clausole dell'art. 33. " +
                      (puoPagare ? "Da adesso puoi attivare la prova e comprare."
                                 : "Da adesso puoi attivare la prova. Per acquistare scrivici a info@altevan.net: ti mandiamo l'offerta."));
        it.AppendLine();
        it.AppendLine("Le clausole approvate:");
        // The clauses listed come from the clausole parameter. The count in the sentence above
        // comes from accettazione.Clausole, and the two are separate inputs.
        foreach (var clausola in clausole)
        {
            it.AppendLine();
            it.AppendLine($"— {clausola.Riferimento} ({clausola.Titolo})");
            it.AppendLine(clausola.Testo);
        }
        it.AppendLine();
        it.AppendLine("Il testo delle condizioni accettate è qui sotto per intero: conserva questo messaggio. La versione in vigore " +
                      "è sempre a " + collegamento + ".");
        it.AppendLine();
        // The two rows of equals signs frame the full terms so that the reader can see where the
        // accepted text starts and ends.
        it.AppendLine("======================================================================");
        it.AppendLine();
        // Only the "**" bold markers are removed, so the plain text shows no asterisks around bold
        // passages. Any other Markdown syntax is left as written.
        it.AppendLine(condizioni.Markdown.Replace("**", ""));
        it.AppendLine("======================================================================");

        var en = new StringBuilder();
        en.AppendLine("Hello,");
        en.AppendLine();
        en.AppendLine("you accepted Zalvoro' general terms, version " + condizioni.Versione +
                      ", and approved the clauses of art. 33 with your one-time code. The full Italian text is above.");

        // Unlike the plain text, the HTML doesn't repeat the terms: it links to them and puts the
        // SHA-256 fingerprint in the notes of both languages.
        return new Messaggio(
            "Zalvoro — condizioni generali " + condizioni.Versione + " accettate",
            Impagina(it.ToString(), en.ToString(), azienda),
            Html(
                titoloIt: "Condizioni accettate",
                titoloEn: "Terms accepted",
                corpoIt: $"Hai accettato le condizioni generali, versione {E(condizioni.Versione)} del {E(condizioni.Data)}, e " +
                         $"approvato con il codice le {accettazione.Clausole.Count} clausole dell'art. 33. Nella versione testuale di " +
                         "questo messaggio trovi il testo intero delle condizioni accettate.",
                corpoEn: "You accepted Zalvoro' general terms and approved the clauses of art. 33 with your one-time code.",
                pulsanteIt: "Leggi le condizioni", pulsanteEn: "Read the terms",
                notaIt: "Impronta SHA-256 del testo accettato: " + accettazione.ImprontaCondizioni + ".",
                notaEn: "SHA-256 of the accepted text: " + accettazione.ImprontaCondizioni + ".",
                collegamento, sito, azienda, $"Condizioni generali {condizioni.Versione} accettate"));
    }

    /// <summary>
    /// L'avviso di un rinnovo annuale: dice quando succede (la data di fine periodo), quanto costa
    /// (con l'IVA, se c'è) e come evitarlo, disdicendo dall'area riservata prima di quel giorno.
    /// </summary>
    public static Messaggio AvvisoRinnovo(AvvisoDaMandare a, string sito, DatiAzienda azienda)
    {
        // The end date is formatted as is, without going through InItalia. The Italian form has a
        // day, an Italian month name and a year, while the English one uses invariant month names.
        string scadenza = a.FinePeriodo.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("it-IT"));
        string scadenzaEn = a.FinePeriodo.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);

        // The it-IT culture gives a comma as the decimal separator in the amounts below.
        var cultura = CultureInfo.GetCultureInfo("it-IT");
        // Converting to decimal before dividing keeps cents exact: ImponibileCent = 12345 becomes
        // «123,45».
        string imponibile = ((decimal)a.Prezzo.ImponibileCent / 100).ToString("0.00", cultura);
        string totale = ((decimal)a.Prezzo.TotaleCent / 100).ToString("0.00", cultura);
        // With a VAT rate, the amount reads like «100,00 € + IVA 22% = 122,00 €», where 0.## drops
        // trailing zeros from the rate. The rate is formatted with the thread's current culture,
        // unlike the amounts. With a rate of zero or less, only the total is shown, followed by
        // «senza IVA».
        string importo = a.Prezzo.Iva.Aliquota > 0 ? $"{imponibile} € + IVA {a.Prezzo.Iva.Aliquota:0.##}% = {totale} €" : totale + " €, senza IVA";
        // Only exactly one seat takes the singular: 1 gives «1 postazione», while 0 or 3 give
        // «postazioni».
        string cosa = $"{a.Voce.Nome}, {a.Abbonamento.Postazioni} {(a.Abbonamento.Postazioni == 1 ? "postazione" : "postazioni")}";

        var it = new StringBuilder();
        it.AppendLine("Ciao,");
        it.AppendLine();
        it.AppendLine($"il {scadenza} il tuo abbonamento annuale si rinnova da solo per un altro anno: {cosa}.");
        it.AppendLine($"Importo del rinnovo: {importo}, addebitato sulla carta che hai registrato.");
        it.AppendLine();
        it.AppendLine("Se va bene così, non devi fare niente. Se non vuoi rinnovare, disdici dall'area riservata prima di quel giorno: " +
                      "l'abbonamento resta attivo fino alla fine dell'anno già pagato e poi non si rinnova.");
        it.AppendLine();
        it.AppendLine($"Area riservata: {sito}/");

        var en = new StringBuilder();
        en.AppendLine("Hello,");
        en.AppendLine();
        en.AppendLine($"on {scadenzaEn} your yearly subscription ({cosa}) renews automatically. If you do not want to renew, cancel it from your account area before that date.");

        // The renewal date goes into the subject, the Italian title and the preview, so the reader
        // sees when the charge happens before opening the email.
        return new Messaggio(
            $"Zalvoro — il tuo abbonamento annuale si rinnova il {scadenza}",
            Impagina(it.ToString(), en.ToString(), azienda),
            Html(
                titoloIt: $"Il {scadenza} il tuo abbonamento si rinnova",
                titoloEn: $"Your subscription renews on {scadenzaEn}",
                corpoIt: $"{E(cosa)}. Importo del rinnovo: <strong>{E(importo)}</strong>, addebitato sulla carta registrata. Se va bene così, non devi fare niente.",
                corpoEn: $"{E(cosa)}. If you do not want to renew, cancel it from your account area before that date.",
                pulsanteIt: "Apri l'area riservata", pulsanteEn: "Open your account",
                notaIt: "Se non vuoi rinnovare, disdici dall'area riservata prima di quel giorno: l'abbonamento resta attivo fino alla fine dell'anno già pagato.",
                notaEn: "The subscription stays active until the end of the year already paid.",
                sito + "/", sito, azienda,
                $"Rinnovo il {scadenza} · {importo}"));
    }

    /// <summary>
    /// Gli avvisi di servizio: ricevuta del recesso, pagamento non riuscito, prova in scadenza, disdetta,
    /// licenza della scatola di teleassistenza scaduta. Il titolo dice quello che è già successo o sta per succedere.
    /// </summary>
    public static Messaggio Avviso(AvvisoDiServizio a, DateTimeOffset adesso, string sito, DatiAzienda azienda)
    {
        // The link for every service notice except the withdrawal receipt points to the site root,
        // the account area.
        string collegamento = sito + "/";
        // If "voce" is missing, cosa is empty. The seat count is added only when "postazioni"
        // parses as a positive integer: voce "Base" with "2" gives «Base, 2 postazioni», while "0"
        // or "abc" gives just «Base».
        string cosa  = a.Dato("voce") is { } v
            ? v + (int.TryParse(a.Dato("postazioni"), out var n) && n > 0 ? $", {n} {(n == 1 ? "postazione" : "postazioni")}" : "")
            : "";

        /* I tipi si distinguono solo nel contenuto: contorno, firma e disclaimer passano tutti da Semplice. */
        List<string> righeIt;

        // The kind of notice is chosen by exact match on the Tipo string. Each case returns its
        // own message, and an unknown kind throws.
        switch (a.Tipo)
        {
            // The withdrawal receipt repeats the submitted data and adds the declaration as its
            // own line, or an empty line when "dichiarazione" is missing. Its button opens the
            // purchases section of the account area instead of the root.
            case "recesso-ricevuto":
                return Semplice(
                    "Zalvoro — ricevuta del recesso " + a.Riferimento, "Dichiarazione di recesso ricevuta",
                    "Withdrawal declaration received",
                    new[] { $"Nome: {a.Dato("nome")}. Email: {a.Dato("email")}. Acquisto: {a.Riferimento}. Prodotto: {a.Dato("prodotto")}.",
                            "Ricevuta il: " + a.Dato("ricevuta") + ".",
                            a.Dato("dichiarazione") ?? "",
                            "Questa è la ricevuta della dichiarazione. Il rimborso è gestito dal titolare e non risulta eseguito con questa email. " +
                            "Per il recesso entro 14 giorni il rimborso integrale è dovuto entro 14 giorni dalla comunicazione." },
                    $"Withdrawal declaration for {a.Riferimento}, received {a.Dato("ricevuta")}. This receipt is not confirmation of a completed refund.",
                    "Apri gli acquisti", "Open purchases",
                    "Conserva questa ricevuta.", "Keep this receipt.",
                    sito + "/#area/acquisti", sito, azienda, "Ricevuta di recesso");

            case "pagamento-non-riuscito":
                // Both dates are optional and are read through Data, which may return null.
                var riprova    = a.Data("riprova");
                var fineLicenza = a.Data("fineLicenza");
                // A retry date that is missing, or not later than adesso, becomes null, and its
                // sentence is left out of the message.
                var prossimo   = riprova    is { } p && p > adesso ? (DateTimeOffset?)p : null;
                // The licence end follows the same rule: a date equal to or before adesso is not
                // mentioned.
                var scadenza   = fineLicenza is { } s && s > adesso ? (DateTimeOffset?)s : null;

                /* Le date già passate non si scrivono. */
                righeIt = new() { $"non siamo riusciti ad addebitare il rinnovo del tuo abbonamento: {cosa}." };
                // The retry date is shown as a Rome calendar day through Giorno.
                if (prossimo is { } r) righeIt.Add($"Stripe riprova da solo il {Giorno(r)}.");
                righeIt.Add("Controlla o cambia la carta dall'area riservata, con «Carta e ricevute».");
                // The pattern is named si because s is already bound by the pattern on the line
                // that computes scadenza.
                if (scadenza is { } si) righeIt.Add($"Intanto la licenza continua a funzionare fino al {Giorno(si)}.");

                return Semplice(
                    "Zalvoro — il pagamento del rinnovo non è riuscito", "Il pagamento del rinnovo non è riuscito",
                    "Your renewal payment failed",
                    righeIt,
                    $"we could not charge the renewal of your subscription ({cosa}). Please check your card in your account area.",
                    "Apri l'area riservata", "Open your account",
                    "Se hai già sistemato, ignora questo messaggio.", "If you have already fixed it, please ignore this message.",
                    collegamento, sito, azienda, $"Pagamento non riuscito · {cosa}");

            case "prova-in-scadenza":
                // A missing "fine" falls back to adesso, which makes giorni 0 and the wording
                // «oggi».
                DateTimeOffset fine = a.Data("fine") ?? adesso, oraRoma = InItalia(fine);
                // The day count compares Rome calendar dates, not elapsed time. With adesso at
                // 23:30 and fine at 00:30 the next day, both in Rome time, giorni is 1 and the
                // text says «domani» although only an hour separates them.
                int giorni = (oraRoma.Date - InItalia(adesso).Date).Days;
                // A negative count, meaning a trial already ended, also reads «oggi». Two days or
                // more give the full date through Giorno.
                string quandoIt = giorni <= 0 ? "oggi" : giorni == 1 ? "domani" : "il " + Giorno(fine);
                // The English day comes from the UTC date, while the Italian one comes from Rome
                // time.
                string quandoEn = giorni <= 0 ? "today" : giorni == 1 ? "tomorrow" : "on " + fine.UtcDateTime.ToString("MMMM d", CultureInfo.InvariantCulture);

                return Semplice(
                    $"Zalvoro — la tua prova finisce {quandoIt}", $"La tua prova finisce {quandoIt}", $"Your trial ends {quandoEn}",
                    new[] { $"la tua prova gratuita di Zalvoro finisce il {GiornoEOra(fine)}.",
                            "Per continuare a lavorare senza interruzioni, abbonati dall'area riservata: " +
                            "progetti, conversazioni e fonti restano sul tuo PC.",
                            "Alla fine della prova non parte nessun addebito automatico." },
                    $"your free Zalvoro trial ends on {fine.UtcDateTime:MMMM d, yyyy} (UTC). Nothing is charged. " +
                    "To keep working, subscribe from your account area.",
                    "Abbonati dall'area riservata", "Open your account",
                    "Ti serve anche il tuo abbonamento ChatGPT Pro o ChatGPT Business, uno per persona, che paghi a OpenAI.",
                    "You also need your own ChatGPT Pro or ChatGPT Business plan, one per person, paid to OpenAI.",
                    collegamento, sito, azienda, $"La prova finisce il {Giorno(fine)}");

            // The end of the paid period is read from the "fine" key. When it is absent, both the
            // line and the preview omit the date.
            case "disdetta":
                var confermataIl = a.Data("fine");
                return Semplice(
                    "Zalvoro — disdetta confermata", "Disdetta confermata", "Cancellation confirmed",
                    new[] { $"abbiamo registrato la disdetta del tuo abbonamento: {cosa}. Non si rinnova più.",
                            confermataIl is null
                                ? "Resta attivo fino alla fine del periodo già pagato."
                                : "Resta attivo fino al " + Giorno(confermataIl.Value) + ", la fine del periodo già pagato.",
                            "Se cambi idea, ritira la disdetta dall'area riservata prima di quel giorno." },
                    $"we have recorded the cancellation of your subscription ({cosa}). It stays active until the end of the period already paid.",
                    "Apri l'area riservata", "Open your account",
                    "Non ti addebitiamo altro per questo abbonamento.", "Nothing else will be charged for this subscription.",
                    collegamento, sito, azienda,
                    confermataIl is null ? "Disdetta confermata" : "Disdetta confermata · attivo fino al " + Giorno(confermataIl.Value));

            // Two times drive this notice: when the licence expired, and when the box stops
            // working for remote access.
            case "scatola-scaduta":
                // A missing "scade" falls back to adesso, and a missing "ferma" falls back to the
                // expiry. With no "ferma", the chusura > adesso test below compares the expiry
                // itself.
                DateTimeOffset scadeScatola = a.Data("scade") ?? adesso,
                               chiusura     = a.Data("ferma") ?? scadeScatola;
                // The holder name is added in parentheses after the box only when "intestatario"
                // is present.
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
                    collegamento, sito, azienda,
                    $"Licenza della scatola scaduta il {Giorno(scadeScatola)}");

            // Any Tipo not listed above, including null, ends up here.
            default:
                throw new ArgumentException($"Avviso di tipo «{a.Tipo}» sconosciuto.", nameof(a));
        }
    }

    /// <summary>
    /// Il formato dei messaggi semplici: righe in italiano, un paragrafo in inglese, pulsante e nota,
    /// con lo stesso contorno degli altri messaggi.
    /// </summary>
    private static Messaggio Semplice(string oggetto, string titoloIt, string titoloEn,
                                      IReadOnlyList<string> righeIt, string en,
                                      string pulsanteIt, string pulsanteEn, string notaIt, string notaEn,
                                      string collegamento, string sito, DatiAzienda azienda, string anteprima)
    {
        // Each Italian line is written on its own line in the plain text, followed by the note and
        // the link.
        var it = new StringBuilder();
        it.AppendLine("Ciao,"); it.AppendLine();
        foreach (string r in righeIt) it.AppendLine(r);
        it.AppendLine(); it.AppendLine(notaIt); it.AppendLine();
        // The closing line always says «Area riservata», even when the link points to a terms page
        // or to the purchases section.
        it.AppendLine($"Area riservata: {collegamento}");

        // The English side of a simple message is a single paragraph after the greeting.
        var inEn = new StringBuilder();
        inEn.AppendLine("Hello,"); inEn.AppendLine(); inEn.AppendLine(en);

        return new Messaggio(
            oggetto, Impagina(it.ToString(), inEn.ToString(), azienda),
            Html(titoloIt, titoloEn, string.Join(" ", righeIt.Select(E)), E(en),
                 pulsanteIt, pulsanteEn, notaIt, notaEn, collegamento, sito, azienda, anteprima));
    }

    /// <summary>
    /// Date e orari nell'ora italiana, legale o solare: «oggi alle 23:14 UTC» per chi è in Italia è già domani.
    /// Se il sistema non conosce il fuso Europe/Rome, si resta in UTC. I nomi dei mesi sono sempre in italiano.
    /// </summary>
    private static DateTimeOffset InItalia(DateTimeOffset d)
    {
        // ConvertTime applies the Rome offset for that instant, so daylight saving time is
        // handled. If the zone is not found or is invalid, the time is shown in UTC; any other
        // exception still propagates.
        try { return TimeZoneInfo.ConvertTime(d, TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome")); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return d.ToUniversalTime(); }
    }
    /// <summary>
    /// Gives the day, the full Italian month name and the year, whatever the system culture is.
    /// </summary>
    private static string Giorno(DateTimeOffset d)     => InItalia(d).ToString("d MMMM yyyy", Italiano);
    /// <summary>
    /// Adds the time in 24-hour form after the literal «alle», still in Rome time.
    /// </summary>
    private static string GiornoEOra(DateTimeOffset d) => InItalia(d).ToString("d MMMM yyyy 'alle' HH:mm", Italiano);

    // ================================================================== impaginazione

    private static string Impagina(string it, string en, DatiAzienda azienda)
    {
        // The caller's texts already end with a newline from AppendLine, so each extra AppendLine
        // here adds one blank line before the sign-off.
        var sb = new StringBuilder();
        sb.Append(it);
        sb.AppendLine(); sb.AppendLine("Un saluto,"); sb.AppendLine(Firma(azienda));
        // The same dashed rule separates Italian from English and English from the disclaimers.
        sb.AppendLine(); sb.AppendLine("----------------------------------------------------------------------"); sb.AppendLine();
        sb.Append(en);
        sb.AppendLine(); sb.AppendLine("Kind regards,"); sb.AppendLine(Firma(azienda));
        sb.AppendLine(); sb.AppendLine("----------------------------------------------------------------------"); sb.AppendLine();
        // Both disclaimers come after both languages, so each appears only once at the end of the
        // plain text.
        sb.AppendLine(DisclaimerIt(azienda));
        sb.AppendLine(); sb.AppendLine(DisclaimerEn(azienda));
        return sb.ToString();
    }

    /// <summary>
    /// La firma è la denominazione della società che manda il messaggio; senza dati dell'azienda, il nome predefinito.
    /// </summary>
    private static string Firma(DatiAzienda? azienda) => azienda?.Denominazione ?? "JIT Engineering";

    /// <summary>La stessa, senza il punto finale: nel disclaimer la frase si chiude con un punto suo.</summary>
    private static string FirmaAFineFrase(DatiAzienda? azienda) => Firma(azienda).TrimEnd('.');

    /// <summary>
    /// Builds the company line for the HTML footer. A null company gives an empty string, and Html
    /// then omits that paragraph.
    /// </summary>
    private static string RigaAzienda(DatiAzienda? a)
    {
        if (a is null) return "";
        // The name always comes first, even when it is empty.
        var parti = new List<string> { a.Denominazione };
        // Trim drops the trailing space when Provincia is empty, but the comma after the street
        // stays even when Cap and Comune are empty.
        if (!string.IsNullOrWhiteSpace(a.Indirizzo)) parti.Add($"{a.Indirizzo}, {a.Cap} {a.Comune} {a.Provincia}".Trim());
        // The VAT number is added only when it is present, and the parts are joined with a middle
        // dot.
        if (!string.IsNullOrWhiteSpace(a.PartitaIva)) parti.Add("P. IVA " + a.PartitaIva);
        return string.Join(" · ", parti);
    }

    /// <summary>
    /// Il disclaimer di riservatezza, in italiano e in inglese. L'unica cosa che cambia è chi è la società
    /// titolare del trattamento dei dati.
    /// </summary>
    private static string DisclaimerIt(DatiAzienda? a) =>
        "Messaggio generato automaticamente. Le informazioni contenute sono riservate e destinate al solo " +
        "destinatario: se lo hai ricevuto per errore, cancellalo e avvisa il mittente. È vietata la " +
        "diffusione o la copia a terzi. I dati personali sono trattati secondo il Regolamento (UE) " +
        $"2016/679; titolare del trattamento: {FirmaAFineFrase(a)}.";

    /// <summary>
    /// Uses the same data controller as the Italian text. FirmaAFineFrase removes every trailing
    /// period, so a name ending in «S.r.l.» becomes «S.r.l» before the sentence's own period.
    /// </summary>
    private static string DisclaimerEn(DatiAzienda? a) =>
        "This is an automated message. The information it contains is confidential and intended solely " +
        "for the addressee: if you received it by mistake, please delete it and notify the sender. Any " +
        "disclosure or copying to third parties is prohibited. Personal data is processed under " +
        $"Regulation (EU) 2016/679; data controller: {FirmaAFineFrase(a)}.";

    // ================================================================== HTML

    /// <summary>
    /// Table layout, 600 px, stili inline: l'italiano sopra e l'inglese dopo la linea, ciascuno con titolo,
    /// pulsante, nota e firma. Il testo senza HTML di Impagina va insieme, per i programmi di posta che non lo visualizzano.
    /// </summary>
    private static string Html(string titoloIt, string titoloEn, string corpoIt, string corpoEn,
                               string pulsanteIt, string pulsanteEn, string notaIt, string notaEn,
                               string collegamento, string sito, DatiAzienda azienda, string anteprima)
    {
        // Both language blocks get a button with the same link, differing only in the label. The
        // colour is set on the cell as bgcolor and in inline styles on both the cell and the link,
        // so the button keeps its colour wherever either form is honoured.
        string Pulsante(string etichetta) => $@"<table role=""presentation"" cellpadding=""0"" cellspacing=""0"" border=""0"" align=""center"">
  <tr><td align=""center"" bgcolor=""{Oro}"" style=""background-color:{Oro};border-radius:10px;"">
    <a href=""{E(collegamento)}"" style=""display:inline-block;padding:14px 30px;font-family:{Carattere};font-size:16px;font-weight:700;background-color:{Oro};color:{Fondo};text-decoration:none;border-radius:10px;"">{E(etichetta)}</a>
  </td></tr>
</table>";

        // The company line is computed once and used only if it is not empty, so the footer
        // paragraph disappears for a null company.
        string firmaRiga = RigaAzienda(azienda);
        return $@"<!DOCTYPE html>
<html lang=""it"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<meta name=""color-scheme"" content=""dark"">
<meta name=""supported-color-schemes"" content=""dark"">
<title>Zalvoro</title>
</head>
<body bgcolor=""{Fondo}"" style=""margin:0;padding:0;background-color:{Fondo};color:{Testo};"">

<!-- L'anteprima nella lista dei messaggi. Senza, i programmi di posta ci mettono la
     prima riga del corpo, che qui sarebbe «Italiano». -->
<div style=""display:none;max-height:0;overflow:hidden;opacity:0;"">{E(anteprima)}</div>

<table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" border=""0"" bgcolor=""{Fondo}"" style=""background-color:{Fondo};"">
  <tr><td align=""center"" style=""padding:26px 12px;"">

    <table role=""presentation"" width=""600"" cellpadding=""0"" cellspacing=""0"" border=""0"" bgcolor=""{Carta}"" style=""width:100%;max-width:600px;background-color:{Carta};color:{Testo};border:1px solid {Bordo};border-radius:14px;"">

      <!-- Il marchio è scritto, non disegnato: al primo messaggio da un mittente
           sconosciuto le immagini sono bloccate quasi sempre, e un'intestazione che
           senza immagini resta vuota è un'intestazione che non c'è. L'emblema è un
           di più, e se manca non manca niente. -->
      <tr><td align=""center"" style=""padding:26px 24px 18px;"">
        <img src=""{E(sito)}/logo-zalvoro-emblem.png"" width=""44"" height=""44"" alt="""" style=""display:block;border:0;width:44px;height:44px;margin:0 auto 10px;"">
        <div style=""font-family:{Carattere};font-size:23px;font-weight:700;letter-spacing:4px;color:{Oro};"">ZALVORO</div>
        <div style=""font-family:{Carattere};font-size:11px;letter-spacing:2.5px;color:{Tenue};padding-top:3px;"">AI PLC</div>
      </td></tr>

      <tr><td style=""padding:0 32px;""><div style=""border-top:2px solid {Oro};""></div></td></tr>

      <tr><td style=""padding:26px 32px 6px;font-family:{Carattere};color:{Testo};"">
        <p style=""margin:0 0 6px;font-size:12px;letter-spacing:1.4px;text-transform:uppercase;color:{Tenue};"">Italiano</p>
        <h1 style=""margin:0 0 12px;font-size:21px;line-height:1.3;color:{Testo};"">{E(titoloIt)}</h1>
        <p style=""margin:0 0 6px;font-size:15px;line-height:1.6;"">Ciao,</p>
        <p style=""margin:0 0 20px;font-size:15px;line-height:1.6;"">{corpoIt}</p>
      </td></tr>

      <tr><td align=""center"" style=""padding:0 32px 18px;"">{Pulsante(pulsanteIt)}</td></tr>

      <tr><td style=""padding:0 32px 22px;font-family:{Carattere};"">
        <p style=""margin:0 0 10px;font-size:13px;line-height:1.6;color:{Tenue};"">{E(notaIt)}</p>
        <p style=""margin:0 0 4px;font-size:12px;color:{Tenue};"">Se il pulsante non funziona, copia questo indirizzo:</p>
        <p style=""margin:0;font-size:12px;line-height:1.5;word-break:break-all;""><a href=""{E(collegamento)}"" style=""color:{OroChiaro};"">{E(collegamento)}</a></p>
        <p style=""margin:18px 0 0;font-size:15px;line-height:1.6;color:{Testo};"">Un saluto,<br><strong>{E(Firma(azienda))}</strong></p>
      </td></tr>

      <tr><td style=""padding:0 32px;""><div style=""border-top:1px solid {Bordo};""></div></td></tr>

      <tr><td style=""padding:26px 32px 6px;font-family:{Carattere};color:{Testo};"">
        <p style=""margin:0 0 6px;font-size:12px;letter-spacing:1.4px;text-transform:uppercase;color:{Tenue};"">English</p>
        <h2 style=""margin:0 0 12px;font-size:19px;line-height:1.3;color:{Testo};"">{E(titoloEn)}</h2>
        <p style=""margin:0 0 6px;font-size:15px;line-height:1.6;"">Hello,</p>
        <p style=""margin:0 0 20px;font-size:15px;line-height:1.6;"">{corpoEn}</p>
      </td></tr>

      <tr><td align=""center"" style=""padding:0 32px 18px;"">{Pulsante(pulsanteEn)}</td></tr>

      <tr><td style=""padding:0 32px 26px;font-family:{Carattere};"">
        <p style=""margin:0 0 10px;font-size:13px;line-height:1.6;color:{Tenue};"">{E(notaEn)}</p>
        <p style=""margin:18px 0 0;font-size:15px;line-height:1.6;color:{Testo};"">Kind regards,<br><strong>{E(Firma(azienda))}</strong></p>
      </td></tr>

      <tr><td bgcolor=""{Fondo}"" style=""background-color:{Fondo};padding:20px 32px;border-top:1px solid {Bordo};border-radius:0 0 13px 13px;font-family:{Carattere};"">
        {(firmaRiga.Length > 0 ? $@"<p style=""margin:0 0 10px;font-size:11.5px;color:{Tenue};"">{E(firmaRiga)}</p>" : "")}
        <p style=""margin:0 0 10px;font-size:11px;line-height:1.55;color:{Tenue};"">{E(DisclaimerIt(azienda))}</p>
        <p style=""margin:0 0 12px;font-size:11px;line-height:1.55;color:{Tenue};"">{E(DisclaimerEn(azienda))}</p>
        <p style=""margin:0;font-size:11.5px;""><a href=""{E(sito)}"" style=""color:{Tenue};"">{E(sito.Replace("https://", "").Replace("http://", ""))}</a></p>
      </td></tr>

    </table>

  </td></tr>
</table>
</body>
</html>";
    }

    /// <summary>
    /// HtmlEncode escapes &lt;, &gt;, &amp;, and both kinds of quote, so the same encoded value can
    /// go into element text and into double-quoted attributes such as href.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);
}

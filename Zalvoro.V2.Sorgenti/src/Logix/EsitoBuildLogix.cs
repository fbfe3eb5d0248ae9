/*
 * Turns the lines of compiler output into classified messages and final counts. Leggi skips blank
 * lines. A summary line sets the counts and is not kept as a message; every other line becomes an
 * error, warning or information message by keyword. An exception text is prepended as an error.
 * Counts are then chosen in priority order: exception, summary, declared outcome, text evidence,
 * and finally unverified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Sorgenti.Logix
{
    /// <summary>Un messaggio della compilazione: gravita', oggetto, riga, codice e testo.</summary>
    public sealed class MessaggioBuild
    {
        /// <summary>
        /// Values are stored as given, with no null replacement; Riga is null when no line or rung
        /// number was found.
        /// </summary>
        public MessaggioBuild(string gravita, string oggetto, int? riga, string codice, string testo)
        {
            Gravita = gravita;
            Oggetto = oggetto;
            Riga = riga;
            Codice = codice;
            Testo = testo;
        }

        /// <summary>"errore", "avviso" oppure "informazione".</summary>
        public string Gravita { get; }
        public string Oggetto { get; }
        public int? Riga { get; }
        public string Codice { get; }
        public string Testo { get; }
    }

    /// <summary>L'esito di una compilazione: conteggi, messaggi e da dove viene la certezza.</summary>
    public sealed class EsitoBuild
    {
        /// <summary>
        /// The counts can exceed the messages, for example when they come from a summary.
        /// </summary>
        public EsitoBuild(int errori, int avvisi, IReadOnlyList<MessaggioBuild> messaggi,
                          string certezza, bool verificata = true)
        {
            Errori = errori;
            Avvisi = avvisi;
            Messaggi = messaggi;
            Certezza = certezza;
            Verificata = verificata;
        }

        /// <summary>False quando dall'uscita non si e' potuto leggere alcun esito.</summary>
        public bool Verificata { get; }
        public int Errori { get; }
        public int Avvisi { get; }
        public IReadOnlyList<MessaggioBuild> Messaggi { get; }
        public string Certezza { get; }
    }

    /// <summary>
    /// Legge le righe emesse dalla compilazione Logix e ne ricava l'esito. Un riepilogo
    /// "N errori ... M avvisi" prevale sul conteggio dei messaggi letti.
    /// </summary>
    public static class EsitoBuildLogix
    {
        public static EsitoBuild Leggi(IEnumerable<string> righe, bool? riuscitaDichiarata = null,
                                       string? eccezione = null)
        {
            var messaggi = new List<MessaggioBuild>();
            int? erroriRiepilogo = null, avvisiRiepilogo = null;
            bool successo = false;

            // A null sequence is read as empty, and null lines become empty and are skipped.
            foreach (var riga in righe ?? Enumerable.Empty<string>())
            {
                var t = (riga ?? "").Trim();
                if (t.Length == 0) continue;
                // "Build: 2 errors, 1 warning" sets e=2 and w=1; a later summary line overwrites
                // an earlier one.
                var m = Riepilogo.Match(t);
                if (m.Success)
                {
                    erroriRiepilogo = int.Parse(m.Groups["e"].Value, CultureInfo.InvariantCulture);
                    avvisiRiepilogo = int.Parse(m.Groups["w"].Value, CultureInfo.InvariantCulture);
                    continue;
                }
                // "Build succeeded" marks success, but "Build failed" does not, because the error
                // word vetoes it.
                if (Successo.IsMatch(t) && !ParolaErrore.IsMatch(t)) successo = true;
                // Error words are tested first, so a line with both "warning" and "fault" counts
                // as an error.
                var gravita = ParolaErrore.IsMatch(t) ? "errore"
                            : ParolaAvviso.IsMatch(t) ? "avviso"
                            : "informazione";
                messaggi.Add(new MessaggioBuild(gravita, Oggetto(t), Numero(t), CodiceDi(t), t));
            }

            bool conEccezione = !string.IsNullOrWhiteSpace(eccezione);
            // Inserted at index 0 so it comes first; it also counts in erroriLetti.
            if (conEccezione)
                messaggi.Insert(0, new MessaggioBuild("errore", Oggetto(eccezione!), Numero(eccezione!),
                    CodiceDi(eccezione!), eccezione!.Trim()));

            int erroriLetti = messaggi.Count(m => m.Gravita == "errore");
            int avvisiLetti = messaggi.Count(m => m.Gravita == "avviso");

            string certezza;
            int errori, avvisi;
            bool verificata = true;
            // An exception forces at least one error, taking the larger of the summary and read
            // counts.
            if (conEccezione)
            {
                certezza = "fallita";
                errori = Math.Max(1, Math.Max(erroriRiepilogo ?? 0, erroriLetti));
                avvisi = avvisiRiepilogo ?? avvisiLetti;
            }
            else if (erroriRiepilogo.HasValue)
            {
                certezza = "dichiarata dall'SDK";
                // A declared failure with a summary of 0 errors becomes 1.
                errori = riuscitaDichiarata == false ? Math.Max(1, erroriRiepilogo.Value) : erroriRiepilogo.Value;
                avvisi = avvisiRiepilogo ?? avvisiLetti;
            }
            else if (riuscitaDichiarata.HasValue)
            {
                certezza = "dichiarata dall'SDK";
                // With no summary, a declared failure still guarantees at least one error.
                errori = riuscitaDichiarata.Value ? erroriLetti : Math.Max(1, erroriLetti);
                avvisi = avvisiLetti;
            }
            else if (successo || erroriLetti > 0)
            {
                certezza = "dedotta dal testo";
                errori = erroriLetti;
                avvisi = avvisiLetti;
            }
            else
            {
                // Nothing recognisable means 0 errors, and Verificata is false.
                certezza = "non verificata: nessun riepilogo, nessun esito e nessun errore letti";
                errori = 0;
                avvisi = avvisiLetti;
                verificata = false;
            }

            // A summary of "3 errors, 0 warnings" with no error lines gets this placeholder as its
            // first message.
            if (errori > 0 && erroriLetti == 0)
                messaggi.Insert(0, new MessaggioBuild("errore", "", null, "",
                    "La compilazione non e' riuscita ma l'SDK non ha dato un messaggio d'errore leggibile: guarda la risposta grezza registrata nelle prove."));

            return new EsitoBuild(errori, avvisi, messaggi, certezza, verificata);
        }

        /// <summary>Il nome della routine, del programma o dell'AOI citato nel testo, "" se nessuno.</summary>
        private static string Oggetto(string testo)
        {
            var m = Routine.Match(testo);
            return m.Success ? m.Groups["n"].Value : "";
        }

        /// <summary>Il numero di riga, o in mancanza di rung, citato nel testo.</summary>
        private static int? Numero(string testo)
        {
            // A line number is preferred to a rung number; NumberStyles.None accepts digits only.
            var m = Riga.Match(testo);
            if (!m.Success) m = Rung.Match(testo);
            if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                return n;
            return null;
        }

        private static string CodiceDi(string testo)
        {
            var m = Codice.Match(testo);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Errors must come before warnings on the same line, with any text between, in English or
        /// Italian, for example "0 errori, 2 avvisi".
        /// </summary>
        private static readonly Regex Riepilogo = new Regex(
            @"(?<e>\d+)\s+(?:error\(s\)|errors?|errori|errore)(?![A-Za-z]).*?(?<w>\d+)\s+(?:warning\(s\)|warnings?|avvisi|avviso)(?![A-Za-z])",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex ParolaErrore = new Regex(
            @"\b(error|errore|fault|failed|fallit[ao])\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex ParolaAvviso = new Regex(
            @"\b(warning|avviso)\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// A number followed by '.' or ':' and a digit gives no code: "error 123.4" gives "".
        /// </summary>
        private static readonly Regex Codice = new Regex(
            @"\b(?:error|warning)\s*[:#]?\s*(\d{2,6})\b(?![.:]\d)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex Riga = new Regex(
            @"\b(?:line|riga)\s*[:#]?\s*(\d{1,6})\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex Rung = new Regex(
            @"\brung\s*[:#]?\s*(\d{1,6})\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// The name may have one dotted part, so "routine: 'Prog.Main'" gives "Prog.Main".
        /// </summary>
        private static readonly Regex Routine = new Regex(
            @"\b(?:routine|programma|program|aoi|add-on instruction)\b\s*[:'""]?\s*'?(?<n>[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// A build or compil word must come before the success phrase on the same line.
        /// </summary>
        private static readonly Regex Successo = new Regex(
            @"\b(build|compil\w*)\b.*\b(succeeded|successful|completed successfully|riuscit[ao])\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}

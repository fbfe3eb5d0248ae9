/*
 * A fixed catalogue of six placeable symbol kinds is built once, when the class is first used.
 * Each kind has version 1, its ports and the visual profile used to colour it. The kind-name
 * constants key both the catalogue entries and the lookups: Trova finds a kind, and Simbolo.Porta
 * then finds one of its ports. Both lookups ignore case and return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalvoro.V2.Scada
{
    /// <summary>
    /// Il catalogo.
    /// 
    /// Questi sono i simboli <b>dell'utenza</b>: i segnali che vengono dal
    /// campo.
    /// </summary>
    public static class Simboli
    {
        /// <summary>
        /// These names are the Genere values of the catalogue entries. Since Trova compares them
        /// with OrdinalIgnoreCase, "Motore_OnOff" resolves to the same entry as MotoreOnOff, so two
        /// kinds must not differ only by case.
        /// </summary>
        public const string MotoreOnOff   = "motore_onoff";
        public const string Valvola       = "valvola";
        public const string MisuraAnalogica = "misura_analogica";
        public const string Sequenza      = "sequenza";
        /// <summary>
        /// Both lamp kinds have a single Boolean port, so only their profile tells them apart.
        /// SpiaDiAllarme uses ProfiloVisuale.SpiaDiAllarme, where lit means fault. SpiaDiStato uses
        /// SpiaDigitale, where lit means active and unlit means inactive rather than faulty.
        /// </summary>
        public const string SpiaDiAllarme = "spia_allarme";
        public const string SpiaDiStato   = "spia_stato";

        /// <summary>
        /// Each entry has exactly one mandatory port: stato, aperta, valore, passo, allarme or
        /// stato again. Only the two "comando" ports, on the motor and the valve, are writable. The
        /// Numerica ports, valore and passo, belong to the two kinds with the SpiaDigitale profile.
        /// Trova returns the first match in this order, but that only matters if two Genere values
        /// ever collide.
        /// </summary>
        public static readonly IReadOnlyList<Simbolo> Catalogo = new[]
        {
            new Simbolo(
                Genere:     MotoreOnOff,
                Versione:   1,
                Porte: new[]
                {
                    new Porta("stato",   TipoPorta.Booleana, Scrivibile: false, Obbligatoria: true,
                        ACosaServe: "Il feedback di marcia. È questo che colora il simbolo, non il comando."),
                    new Porta("comando", TipoPorta.Booleana, Scrivibile: true,  Obbligatoria: false,
                        ACosaServe: "Il comando di marcia, se l'operatore lo deve poter dare."),
                    new Porta("guasto",  TipoPorta.Booleana, Scrivibile: false, Obbligatoria: false,
                        ACosaServe: "Il guasto dell'utenza."),
                },
                ACosaServe: "Un motore acceso o spento, con il suo feedback.",
                Profilo: ProfiloVisuale.Attuatore),

            new Simbolo(
                Genere:     Valvola,
                Versione:   1,
                Porte: new[]
                {
                    new Porta("aperta", TipoPorta.Booleana, Scrivibile: false, Obbligatoria: true,
                        ACosaServe: "Il finecorsa di aperto."),
                    new Porta("chiusa", TipoPorta.Booleana, Scrivibile: false, Obbligatoria: false,
                        ACosaServe: "Il finecorsa di chiuso. Senza, non si distingue «chiusa» da «in movimento»."),
                    new Porta("comando", TipoPorta.Booleana, Scrivibile: true, Obbligatoria: false,
                        ACosaServe: "Il comando di apertura."),
                },
                ACosaServe: "Una valvola con i suoi finecorsa.",
                Profilo: ProfiloVisuale.Attuatore),

            new Simbolo(
                Genere:     MisuraAnalogica,
                Versione:   1,
                Porte: new[]
                {
                    new Porta("valore", TipoPorta.Numerica, Scrivibile: false, Obbligatoria: true,
                        ACosaServe: "La misura. Unità e decimali vengono dal tag."),
                },
                ACosaServe: "Una misura con la sua unità.",
                Profilo: ProfiloVisuale.SpiaDigitale),

            new Simbolo(
                Genere:     Sequenza,
                Versione:   1,
                Porte: new[]
                {
                    new Porta("passo", TipoPorta.Numerica, Scrivibile: false, Obbligatoria: true,
                        ACosaServe: "Il numero del passo corrente."),
                },
                ACosaServe: "Il passo di una sequenza.",
                Profilo: ProfiloVisuale.SpiaDigitale),

            new Simbolo(
                Genere:     SpiaDiAllarme,
                Versione:   1,
                Porte: new[]
                {
                    new Porta("allarme", TipoPorta.Booleana, Scrivibile: false, Obbligatoria: true,
                        ACosaServe: "Il segnale di allarme. Acceso vuol dire GUASTO: e' il profilo opposto a una spia di stato."),
                },
                ACosaServe: "Una spia di allarme: accesa vuol dire guasto.",
                Profilo: ProfiloVisuale.SpiaDiAllarme),

            new Simbolo(
                Genere:     SpiaDiStato,
                Versione:   1,
                Porte: new[]
                {
                    new Porta("stato", TipoPorta.Booleana, Scrivibile: false, Obbligatoria: true,
                        ACosaServe: "Lo stato. Acceso vuol dire attivo, spento vuol dire inattivo — non guasto."),
                },
                ACosaServe: "Una spia di stato: accesa vuol dire attivo.",
                Profilo: ProfiloVisuale.SpiaDigitale),
        };

        /// <summary>
        /// Un simbolo del catalogo per genere. <c>null</c> se non c'è.
        /// </summary>
        public static Simbolo? Trova(string genere) =>
            Catalogo.FirstOrDefault(s => string.Equals(s.Genere, genere, StringComparison.OrdinalIgnoreCase));
    }
}

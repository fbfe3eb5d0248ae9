using System;

namespace Zalvoro.V2.Sorgenti.Logix
{
    /// <summary>
    /// Il progetto in cui entrera' un documento generato: il controller, la versione di Logix Designer
    /// (come negli export, per esempio 37.00), chi lo genera e quando.
    /// </summary>
    public sealed class ContestoL5x
    {
        public string Controller { get; set; } = "";
        public string RevisioneSoftware { get; set; } = "";
        public string Autore { get; set; } = "";
        public DateTimeOffset Quando { get; set; } = DateTimeOffset.Now;
    }

    /// <summary>Una routine Structured Text da generare: nome, descrizione e corpo.</summary>
    public sealed class RoutineSt
    {
        public string Nome { get; set; } = "";
        public string Descrizione { get; set; } = "";
        public string Corpo { get; set; } = "";
    }

    /// <summary>
    /// Un parametro di un Add-On Instruction: uso Input, Output o InOut; un InOut e' sempre richiesto e
    /// visibile.
    /// </summary>
    public sealed class ParametroAoi
    {
        public string Nome { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Uso { get; set; } = "";
        public bool Richiesto { get; set; }
        public bool Visibile { get; set; }
        public string Descrizione { get; set; } = "";
        public int Dimensione { get; set; }
        public string Valore { get; set; } = "";
    }

    /// <summary>Un membro di un tipo di utente (UDT): nome, tipo, descrizione e dimensione (0 se non e' un array).</summary>
    public sealed class MembroUdt
    {
        public string Nome { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Descrizione { get; set; } = "";
        public int Dimensione { get; set; }
    }
}

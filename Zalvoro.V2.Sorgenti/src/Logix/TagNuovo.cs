namespace Zalvoro.V2.Sorgenti.Logix
{
    /// <summary>Un tag da creare: nome, tipo, descrizione, valore e dimensione.</summary>
    public sealed class TagNuovo
    {
        public int Dimensione { get; set; }
        public string Nome { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Descrizione { get; set; } = "";
        public string Valore { get; set; } = "";
    }
}

using System.Collections.Generic;

namespace Zalvoro.V2.Sorgenti.Codesys
{
    /// <summary>
    /// Il lettore dei file .st di CODESYS e Machine Expert: le unita' come le legge <see cref="LettoreSt"/>,
    /// le osservazioni dal taglio di <see cref="StCodesys.Dividi"/> che fa l'import.
    /// </summary>
    public sealed class LettoreStCodesys : ILettoreSorgente
    {
        private static readonly LettoreSt St = new LettoreSt();

        public string Formato => "ST CODESYS V3.5";

        public IReadOnlyList<Dichiarazione> Dichiarazioni(string testo) => St.Dichiarazioni(testo);

        public IReadOnlyList<string> Osservazioni(string testo) => StCodesys.Dividi(testo).Osservazioni;
    }
}

namespace Zalvoro.V2.Sorgenti.Logix;

/// <summary>
/// Il documento XML letto nel suo insieme, senza una radice fissa. Un .XST ha <c>&lt;STExchangeFile&gt;</c>, un .XSY
/// <c>&lt;VariablesExchangeFile&gt;</c>: per tutti e due serve lo stesso documento, senza decidere prima
/// quale sia la radice.
/// </summary>
public static class XmlL5x
{
    /// <summary>Carica senza risolvere DTD né dichiarazioni esterne (mai), in modo che il contenuto resti dati.</summary>
    public static System.Xml.Linq.XDocument? Carica(string testo, out string errore)
    {
        errore = "";
        try
        {
            var opzioni = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
            };
            using var lettore = new System.IO.StringReader(testo ?? "");
            using var xml = System.Xml.XmlReader.Create(lettore, opzioni);
            return System.Xml.Linq.XDocument.Load(xml, System.Xml.Linq.LoadOptions.SetLineInfo);
        }
        catch (System.Xml.XmlException e)
        {
            errore = e.Message;
            return null;
        }
    }
}

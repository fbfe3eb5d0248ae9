/*
 * STAND-IN for the TIA Portal application with a project open, as a user would have it: it opens
 * (creating it first, if missing, as a small sample project with one S7-1500 CPU, a few blocks and
 * a tag table, and one classic WinCC panel with a screen and an HMI tag table) <cartella>/<nome>/<nome>.apNN in a TIA process of the Openness stand-in
 * (stubs/TiaOpenness), prints "<id>\t<percorso>", and keeps the process until stdin closes.
 *   mono TiaPortal.Host.exe <cartella> [nome]   (NN: setting TIA_FINTO_VERSIONE, else 17)
 */
using System;
using System.IO;
using System.Xml.Linq;
using Siemens.Engineering;

/// <summary>
/// Opens a TIA project through the Siemens.Engineering API and keeps it open for the caller. Main
/// builds the path &lt;folder&gt;/&lt;name&gt;/&lt;name&gt;.apNN from its arguments, with the name
/// defaulting to "Impianto" and NN read from TIA_FINTO_VERSIONE or else 17. If that file is
/// missing, it first writes a sample project there as an XML document. It then opens the project,
/// prints the process id and the path separated by a tab, and waits until standard input ends.
/// CreaEsempio sets the static Versione before calling Blocco and OggettoHmi, because both write it
/// into the Engineering element they build.
/// </summary>
internal static class Host
{
    private static int Main(string[] a)
    {
        if (a.Length < 1) { Console.Error.WriteLine("Uso: TiaPortal.Host.exe <cartella> [nome]"); return 2; }
        var nome = a.Length > 1 ? a[1] : "Impianto";
        int versione;
        if (!int.TryParse(Environment.GetEnvironmentVariable("TIA_FINTO_VERSIONE"), out versione)) versione = 17;
        var file = Path.Combine(Path.GetFullPath(a[0]), nome, nome + ".ap" + versione);
        if (!File.Exists(file)) CreaEsempio(file, nome, versione);
        using (var portale = new TiaPortal(TiaPortalMode.WithUserInterface))
        {
            portale.Projects.Open(new FileInfo(file));
            Console.WriteLine(portale.GetCurrentProcess().Id + "\t" + file);
            Console.Out.Flush();
            while (Console.In.ReadLine() != null) { }
        }
        return 0;
    }

    private static int Versione = 17;
    private static readonly XNamespace Interfaccia = "http://www.siemens.com/automation/Openness/SW/Interface/v5";

    private static XElement Blocco(string tipo, string nome, int numero, string linguaggio, params object[] resto)
    {
        return new XElement("Blocco", new XAttribute("Coerente", "true"),
            new XElement("Document", new XElement("Engineering", new XAttribute("version", "V" + Versione)),
                new XElement("SW.Blocks." + tipo, new XAttribute("ID", "0"),
                    new XElement("AttributeList", new XElement("Name", nome), new XElement("Number", numero), new XElement("ProgrammingLanguage", linguaggio), resto))));
    }

    private static XElement OggettoHmi(string elemento, string classe, string nome, params object[] resto)
    {
        return new XElement(elemento,
            new XElement("Document", new XElement("Engineering", new XAttribute("version", "V" + Versione)),
                new XElement(classe, new XAttribute("ID", "0"), new XElement("AttributeList", new XElement("Name", nome), resto))));
    }

    private static void CreaEsempio(string file, string nome, int versione)
    {
        Versione = versione;
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        var main = Blocco("OB", "Main", 1, "LAD");
        main.Element("Document").Element("SW.Blocks.OB").Add(new XElement("ObjectList",
            new XElement("SW.Blocks.CompileUnit", new XAttribute("ID", "3"), new XAttribute("CompositionName", "CompileUnits"),
                new XElement("AttributeList", new XElement("ProgrammingLanguage", "LAD")))));
        new XDocument(new XElement("ProgettoTia", new XAttribute("Nome", nome), new XAttribute("Versione", versione + ".0"), new XAttribute("Lingua", "it-IT"),
            new XElement("Dispositivo", new XAttribute("Nome", "PLC_1"), new XAttribute("TypeIdentifier", "System:Device.S71500"),
                new XElement("Elemento", new XAttribute("Nome", "Rack_0"), new XAttribute("TypeIdentifier", "System:Rack.S71500"), new XAttribute("Posizione", "0"),
                    new XElement("Elemento", new XAttribute("Nome", "PLC_1"), new XAttribute("TypeIdentifier", "OrderNumber:6ES7 511-1AK02-0AB0/V2.9"),
                        new XAttribute("Firmware", "V2.9"), new XAttribute("Posizione", "1"),
                        new XElement("Software", new XAttribute("Nome", "PLC_1"),
                            main,
                            Blocco("FB", "FB_Motore", 1, "SCL"),
                            Blocco("FC", "FC_Calcolo", 1, "SCL"),
                            Blocco("GlobalDB", "DB_Dati", 1, "DB", new XElement("MemoryLayout", "Optimized"),
                                new XElement("Interface", new XElement(Interfaccia + "Sections", new XElement(Interfaccia + "Section", new XAttribute("Name", "Static"),
                                    new XElement(Interfaccia + "Member", new XAttribute("Name", "Soglia"), new XAttribute("Datatype", "Int"), new XElement(Interfaccia + "StartValue", "10")),
                                    new XElement(Interfaccia + "Member", new XAttribute("Name", "Abilitato"), new XAttribute("Datatype", "Bool")))))),
                            Blocco("InstanceDB", "FB_Motore_DB", 2, "DB", new XElement("InstanceOfName", "FB_Motore")),
                            new XElement("TabellaTag", new XAttribute("Nome", "Tabella delle variabili standard"),
                                new XElement("Tag", new XAttribute("Nome", "Avvio"), new XAttribute("Tipo", "Bool"), new XAttribute("Indirizzo", "%I0.0"), new XAttribute("Commento", "Pulsante di avvio")),
                                new XElement("Tag", new XAttribute("Nome", "Motore"), new XAttribute("Tipo", "Bool"), new XAttribute("Indirizzo", "%Q0.0")),
                                new XElement("Tag", new XAttribute("Nome", "Contatore"), new XAttribute("Tipo", "Int"), new XAttribute("Indirizzo", "%MW10"))))),
                    new XElement("Elemento", new XAttribute("Nome", "DI 16x24VDC BA_1"), new XAttribute("TypeIdentifier", "OrderNumber:6ES7 521-1BH00-0AB0/V2.1"), new XAttribute("Posizione", "2"),
                        new XElement("Indirizzo", new XAttribute("Tipo", "Input"), new XAttribute("Inizio", "0"), new XAttribute("Lunghezza", "16"))),
                    new XElement("Elemento", new XAttribute("Nome", "DQ 16x24VDC/0.5A BA_1"), new XAttribute("TypeIdentifier", "OrderNumber:6ES7 522-1BH01-0AB0/V2.1"), new XAttribute("Posizione", "3"),
                        new XElement("Indirizzo", new XAttribute("Tipo", "Output"), new XAttribute("Inizio", "0"), new XAttribute("Lunghezza", "16"))))),
            new XElement("Dispositivo", new XAttribute("Nome", "HMI_1"), new XAttribute("TypeIdentifier", "System:Device.SIMATIC_Panel"),
                new XElement("Elemento", new XAttribute("Nome", "HMI_1.IE_CP_1"), new XAttribute("TypeIdentifier", "OrderNumber:6AV2 123-2GB03-0AX0/17.0.0.0"), new XAttribute("Posizione", "0"),
                    new XElement("Hmi", new XAttribute("Nome", "HMI_RT_1"),
                        OggettoHmi("Schermata", "Hmi.Screen.Screen", "Principale", new XElement("Number", 1)),
                        OggettoHmi("TabellaTagHmi", "Hmi.Tag.TagTable", "Tabella delle variabili standard"))))))
            .Save(file);
    }
}

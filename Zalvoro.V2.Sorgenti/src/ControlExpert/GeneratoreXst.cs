using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Zalvoro.V2.Sorgenti.ControlExpert;

/// <summary>
/// L&apos;intestazione (fileHeader e contentHeader) dei file generati per Control Expert: quella predefinita
/// oppure quella copiata da un export vero.
/// </summary>
public sealed class IntestazioneXst
{
    /// <summary>Il programma non c'è ancora: Zalvoro lo propone, e dice che è suo.</summary>
    public const string ProdottoZalvoro = "Zalvoro V2 - file proposto, non esportato da Control Expert";

    public string Azienda { get; set; } = "Schneider Automation";
    public string Prodotto { get; set; } = ProdottoZalvoro;
    public string VersioneDtd { get; set; } = "41";
    public string NomeProgetto { get; set; } = "Project";
    public string VersioneProgetto { get; set; } = "0.0.000";
    public string Modello { get; set; } = "";                                  // il file che ho fatto da modello

    /// <summary>Vero se l&apos;intestazione viene da un export vero di Control Expert, falso se è la predefinita.</summary>
    public bool DaModello => Modello.Length > 0;

    /// <summary>
    /// L&apos;intestazione presa da un export vero di Control Expert — il suo fileHeader e il suo contentHeader.
    /// </summary>
    public static IntestazioneXst? DaEsportazione(string xml, string nomeFile, out string errore)
    {
        var doc = Logix.XmlL5x.Carica(xml, out errore);
        if (doc?.Root is not { } radice)
        {
            return null;
        }
        var intestazione = radice.Elements().FirstOrDefault(e => e.Name.LocalName == "fileHeader");
        var contenuto = radice.Elements().FirstOrDefault(e => e.Name.LocalName == "contentHeader");
        if (intestazione is null)
        {
            errore = "il modello non ha un fileHeader: non sembra un file esportato da Control Expert";
            return null;
        }
        return new IntestazioneXst
        {
            Azienda = (string?)intestazione.Attribute("company") ?? "Schneider Automation",
            Prodotto = (string?)intestazione.Attribute("product") ?? ProdottoZalvoro,
            VersioneDtd = (string?)intestazione.Attribute("DTDVersion") ?? "41",
            NomeProgetto = (string?)contenuto?.Attribute("name") ?? "Project",
            VersioneProgetto = (string?)contenuto?.Attribute("version") ?? "0.0.000",
            Modello = nomeFile ?? "modello",
        };
    }
}

/// <summary>Una variabile da riportare in un gruppo .XSY.</summary>
public sealed class VariabileNuova
{
    public string Nome { get; set; } = "";
    public string Tipo { get; set; } = "";                // «BOOL», «DINT», «TON», «STRING[80]»: li passo tali e quali
    public string Indirizzo { get; set; } = "";           // «%MW20», «%I3.2»: facoltativo
    public string Commento { get; set; } = "";
    public string Valore { get; set; } = "";              // un valore di inizializzazione: facoltativo
}

/// <summary>Genera i due file che Control Expert importa: la sezione ST (.XST) e il gruppo di variabili (.XSY).</summary>
public static class GeneratoreXst
{
    public const string RadiceSezione = "STExchangeFile";
    public const string RadiceVariabili = "VariablesExchangeFile";
    public const string ContenutoSezione = "Structured source file";
    public const string ContenutoVariabili = "Variable source file";

    /// <summary>Il task di sicurezza: una sezione su questo task non si genera da qui.</summary>
    public const string TaskSicurezza = "SAFE";

    /// <summary>I task che CE offre a una sezione, in ordine: li passo tali e quali, senza sceglierne uno per te.</summary>
    public static readonly IReadOnlyList<string> TaskAmmessi = new[] { "MAST", "FAST", "AUX0", "AUX1", "AUX2", "AUX3" };

    /// <summary>La sezione ST com&apos;è in Control Expert come sezione di task.</summary>
    public static string Sezione(IntestazioneXst intestazione, string nome, string task, string corpoSt, DateTime quando)
    {
        nome = (nome ?? "").Trim();
        task = (task ?? "").Trim().ToUpperInvariant();
        if (!CostruttiSt.IdentificatoreIec(nome))
        {
            throw new ArgumentException($"«{nome}» non e' un nome di sezione valido (identificatore IEC 61131-3).");
        }
        if (task == TaskSicurezza)
        {
            throw new ArgumentException("Il task SAFE e' quello di sicurezza: una sezione di sicurezza non si genera da Zalvoro.");
        }
        if (task.Length == 0)
        {
            throw new ArgumentException("Manca il task della sezione (" + string.Join(", ", TaskAmmessi) + "): non lo scelgo io.");
        }
        if (!TaskAmmessi.Contains(task))
        {
            throw new ArgumentException($"Task «{task}» sconosciuto. Ammessi: " + string.Join(", ", TaskAmmessi) + ".");
        }
        var corpo = StControlExpert.Controlla(corpoSt ?? "");
        if (corpo.Count > 0)
        {
            throw new ArgumentException("il corpo ST non va bene per una sezione: " + string.Join("; ", corpo) + ".");
        }

        var radice = new XElement(RadiceSezione,
            FileHeader(intestazione, ContenutoSezione, quando),
            ContentHeader(intestazione, quando),
            new XElement("program",
                Vuoto(new XElement("identProgram",
                    new XAttribute("name", nome),
                    new XAttribute("type", "section"),
                    new XAttribute("task", task))),
                new XElement("STSource", StControlExpert.Normalizza(corpoSt ?? ""))));
        return Serializza(radice);
    }

    /// <summary>Un gruppo di variabili da affiancare alla sezione (ognuna con il suo indirizzo quando ce l&apos;ha).</summary>
    public static string Variabili(IntestazioneXst intestazione, IReadOnlyList<VariabileNuova> variabili, DateTime quando)
    {
        if (variabili is null || variabili.Count == 0)
        {
            throw new ArgumentException("Nessuna variabile da generare.");
        }
        var nomi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var gruppo = new XElement("dataBlock");
        foreach (var v in variabili)
        {
            var nome = (v.Nome ?? "").Trim();
            var tipo = (v.Tipo ?? "").Trim();
            if (!CostruttiSt.IdentificatoreIec(nome))
            {
                throw new ArgumentException($"«{nome}» non e' un nome di variabile valido.");
            }
            if (tipo.Length == 0)
            {
                throw new ArgumentException($"La variabile «{nome}» non ha un tipo: non lo scelgo io.");
            }
            if (!nomi.Add(nome))
            {
                throw new ArgumentException($"La variabile «{nome}» compare due volte.");
            }
            var riga = new XElement("variables", new XAttribute("name", nome), new XAttribute("typeName", tipo));
            var indirizzo = (v.Indirizzo ?? "").Trim();
            if (indirizzo.Length > 0)
            {
                riga.Add(new XAttribute("topologicalAddress", indirizzo));
            }
            if (!string.IsNullOrWhiteSpace(v.Commento))
            {
                riga.Add(new XElement("comment", v.Commento.Trim()));
            }
            if (!string.IsNullOrWhiteSpace(v.Valore))
            {
                riga.Add(Vuoto(new XElement("variableInit", new XAttribute("value", v.Valore.Trim()))));
            }
            if (!riga.HasElements)
            {
                riga.Value = "";   // in CE compaiono tutte allo stesso modo, figli o no
            }
            gruppo.Add(riga);
        }
        var radice = new XElement(RadiceVariabili,
            FileHeader(intestazione, ContenutoVariabili, quando),
            ContentHeader(intestazione, quando),
            gruppo);
        return Serializza(radice);
    }

    /// <summary>L&apos;orario del file, in quello di CE: «date_and_time#anno-mese-giorno-ore:minuti:secondi».</summary>
    public static string DataOra(DateTime t) =>
        string.Format(CultureInfo.InvariantCulture, "date_and_time#{0}-{1}-{2}-{3}:{4}:{5}", t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);

    private static XElement FileHeader(IntestazioneXst h, string contenuto, DateTime quando) =>
        Vuoto(new XElement("fileHeader",
            new XAttribute("company", h.Azienda),
            new XAttribute("product", h.Prodotto),
            new XAttribute("dateTime", DataOra(quando)),
            new XAttribute("content", contenuto),
            new XAttribute("DTDVersion", h.VersioneDtd)));

    private static XElement ContentHeader(IntestazioneXst h, DateTime quando) =>
        Vuoto(new XElement("contentHeader",
            new XAttribute("name", h.NomeProgetto),
            new XAttribute("version", h.VersioneProgetto),
            new XAttribute("dateTime", DataOra(quando))));

    private static XElement Vuoto(XElement e)
    {
        e.Value = "";
        return e;
    }

    /// <summary>
    /// Un elemento per riga senza rientri, righe in CRLF, e la dichiarazione XML in testa.
    /// </summary>
    private static string Serializza(XElement radice)
    {
        var corpo = new System.Text.StringBuilder();
        var opzioni = new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            Indent = true,
            IndentChars = "",
            NewLineChars = "\r\n",
            NewLineHandling = NewLineHandling.Replace,
        };
        using (var scrittore = XmlWriter.Create(corpo, opzioni))
        {
            radice.WriteTo(scrittore);
        }
        return new XDeclaration("1.0", "UTF-8", "yes") + "\r\n" + corpo + "\r\n";
    }
}

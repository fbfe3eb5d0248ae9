// Stand-in for L5Sharp (L5Sharp.Core): reads a Rockwell L5X export with System.Xml.Linq.
// Only the members LogixIspezioneTool calls. Each element wraps the live XElement of the
// document, so a change made to Serialize()'s result shows in L5X.ToString().
using System.Xml.Linq;

namespace L5Sharp.Core;

public sealed class L5X
{
    private readonly XElement _radice;
    private L5X(XElement radice) { _radice = radice; }

    public static L5X Parse(string testo)
    {
        var radice = XElement.Parse(testo);
        if (radice.Name != "RSLogix5000Content") throw new InvalidOperationException("Il contenuto non è un export L5X (RSLogix5000Content).");
        if (radice.Element("Controller") is null) throw new InvalidOperationException("Export L5X senza elemento Controller.");
        return new L5X(radice);
    }

    private XElement Ctrl => _radice.Element("Controller")!;
    public Controller Controller => new(Ctrl);
    public IEnumerable<Program> Programs => Figli(Ctrl, "Programs", "Program").Select(x => new Program(x));
    public IEnumerable<Tag> Tags => Figli(Ctrl, "Tags", "Tag").Select(x => new Tag(x));
    public IEnumerable<DataType> DataTypes => Figli(Ctrl, "DataTypes", "DataType").Select(x => new DataType(x));
    public IEnumerable<AddOnInstruction> AddOnInstructions => Figli(Ctrl, "AddOnInstructionDefinitions", "AddOnInstructionDefinition").Select(x => new AddOnInstruction(x));

    public override string ToString() => _radice.ToString();

    internal static IEnumerable<XElement> Figli(XElement padre, string contenitore, string nome) =>
        padre.Element(contenitore)?.Elements(nome) ?? Enumerable.Empty<XElement>();
    internal static string Attr(XElement x, string nome) => (string?)x.Attribute(nome) ?? "";
}

public sealed class Controller
{
    private readonly XElement _x;
    internal Controller(XElement x) { _x = x; }
    public string Name => L5X.Attr(_x, "Name");
}

public sealed class Program
{
    private readonly XElement _x;
    internal Program(XElement x) { _x = x; }
    public string Name => L5X.Attr(_x, "Name");
    public string MainRoutineName => L5X.Attr(_x, "MainRoutineName");
    public IEnumerable<Routine> Routines => L5X.Figli(_x, "Routines", "Routine").Select(x => new Routine(x));
    public IEnumerable<Tag> Tags => L5X.Figli(_x, "Tags", "Tag").Select(x => new Tag(x));
}

public sealed class Routine
{
    private readonly XElement _x;
    internal Routine(XElement x) { _x = x; }
    public string Name => L5X.Attr(_x, "Name");
    public string Type => L5X.Attr(_x, "Type");
    public XElement Serialize() => _x;
}

public sealed class Tag
{
    private readonly XElement _x;
    internal Tag(XElement x) { _x = x; }
    public string Name => L5X.Attr(_x, "Name");
    public string DataType => L5X.Attr(_x, "DataType");
    public string Dimensions => L5X.Attr(_x, "Dimensions");
    public string? AliasFor => (string?)_x.Attribute("AliasFor");
    public string? Description => _x.Element("Description")?.Value.Trim();
}

public sealed class DataType
{
    private readonly XElement _x;
    internal DataType(XElement x) { _x = x; }
    public string Name => L5X.Attr(_x, "Name");
    public IEnumerable<DataTypeMember> Members => L5X.Figli(_x, "Members", "Member").Select(x => new DataTypeMember(x));
}

public sealed class DataTypeMember
{
    private readonly XElement _x;
    internal DataTypeMember(XElement x) { _x = x; }
    public string Name => L5X.Attr(_x, "Name");
    public string DataType => L5X.Attr(_x, "DataType");
}

public sealed class AddOnInstruction
{
    private readonly XElement _x;
    internal AddOnInstruction(XElement x) { _x = x; }
    public string Name => L5X.Attr(_x, "Name");
}

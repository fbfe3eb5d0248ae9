namespace Zalvoro.V2.Scada;

/// <summary>Da dove vengono i campioni dei tag.</summary>
public interface IFonteCampioni
{
    Campione Per(Tag tag);

    bool Simulata { get; }
}

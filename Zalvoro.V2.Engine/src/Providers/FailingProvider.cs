namespace Zalvoro.V2.Engine.Providers;

/// <summary>Quante volte il provider che fallisce è stato chiamato: i test contano i tentativi.</summary>
public sealed partial class FailingProvider
{
    public int Calls { get; private set; }
}

using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// L'adattatore che lega il crediti al controllo di consumo: un <c>IControlloConsumo</c>
/// che, prima di lasciare partire una chiamata all'intelligenza, chiede a <see cref="Commercio"/> se si può lavorare con <em>quel</em> provider e <em>quel</em> modello e ne riusa l'esito.
/// </summary>
public sealed class ControlloCrediti : IControlloConsumo
{
    private readonly Commercio _commercio;
    private readonly string _provider;
    private readonly string _modello;
    public ControlloCrediti(Commercio commercio, string provider, string modello) { _commercio = commercio; _provider = provider; _modello = modello; }
    public (bool PuoProcedere, string Motivo) PuoProcedere() => _commercio.PuoLavorare(_provider, _modello);
}

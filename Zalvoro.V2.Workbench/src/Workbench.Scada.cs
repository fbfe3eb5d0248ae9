using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Codex;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Pacchetto;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Composition root for the local workbench: database, document store, tool registry wired to
/// one engineering environment per project, and task runner.  Deliberately a concrete class — this is
/// the layer that knows about *both* the engineering environments and the model provider.
/// </summary>
public sealed partial class Workbench : IDisposable
{
    public SinotticoStore Sinottico { get; }
    public AutomazioneStore Automazione { get; }
    public BaseScadaStore BaseScada { get; }

    /// <summary>
    /// Gli strumenti SCADA/HMI che solo questa parte registra: recapito, sinottico, testi,
    /// automazione, base SCADA e pacchetto. StrumentiComuni li aggiunge ai suoi.
    /// </summary>
    private IReadOnlyList<IToolHandler> StrumentiScada() =>
    [
            new ImpostaRecapitoTool(Modello),
            // Sinottico e automazione.
            new CreaPaginaTool(Sinottico), new AggiungiOggettoTool(Sinottico), new SpostaOggettoTool(Sinottico),
            new CollegaBindingTool(Sinottico, Modello), new ValidaPaginaTool(Sinottico), new ImpostaTestoTool(Sinottico, _clockSource),
            new TestiMancantiTool(Sinottico), new AnteprimaPaginaTool(Sinottico, Modello), new CreaComandoTool(Automazione, Modello),
            new CreaParametroTool(Automazione, Modello), new CreaAllarmeTool(Automazione, Modello), new ElencaAutomazioneTool(Automazione, Modello),
            // Base SCADA e pacchetto.
            new ImpostaTemaTool(BaseScada), new ImpostaLogoTool(BaseScada), new ImpostaNavigazioneTool(BaseScada, Sinottico),
            new ImpostaRicettaTool(BaseScada, Modello), new ImpostaRecordRicettaTool(BaseScada, Modello), new TogliRicettaTool(BaseScada),
            new ImpostaStoricoTool(BaseScada, Modello), new MostraBaseScadaTool(BaseScada, Modello),
            new CreaBaseScadaTool(Modello, Sinottico, Automazione, BaseScada, _clockSource),
            new CostruisciPacchettoTool(Sinottico, Modello, Automazione, _clockSource, BaseScada),
            new VerificaPacchettoTool(),
    ];
}

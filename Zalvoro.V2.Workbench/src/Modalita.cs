using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

public static partial class Modalita
{
    public static string Descrizione(ModalitaAssenso m) => m switch
    {
        ModalitaAssenso.Manuale => "Chiede prima di ogni cosa che non sia lettura.",
        ModalitaAssenso.ModificheAiFile => "Lavora da solo sui file del progetto. Chiede per l'impianto.",
        ModalitaAssenso.Auto => "Lavora da solo, comprese le letture dalla CPU dichiarata. Chiede per le manovre.",
        ModalitaAssenso.Tutto => "Prosegue senza conferme anche con gli import nella copia TIA. Le operazioni sul PLC restano da autorizzare.",
        ModalitaAssenso.Officina => "Il banco di casa: un sì per blocco invece di un sì per giro. Le manovre e gli OB restano da autorizzare ogni volta.",
        _ => "",
    };

    /// <summary>Gli effetti che la modalità lascia fare senza chiedere, come dice la sua descrizione:
    /// la lettura sempre, i file del progetto da ModificheAiFile in su, le letture dalla CPU dichiarata
    /// da Auto in su. Le operazioni sul PLC in nessuna.</summary>
    public static IReadOnlyList<EffectClass> Consentite(ModalitaAssenso m) => m switch
    {
        ModalitaAssenso.ModificheAiFile =>
            [EffectClass.ReadOnlyAnalysis, EffectClass.LocalWrite, EffectClass.EngineeringOffline],
        ModalitaAssenso.Auto or ModalitaAssenso.Tutto or ModalitaAssenso.Officina =>
            [EffectClass.ReadOnlyAnalysis, EffectClass.LocalWrite, EffectClass.EngineeringOffline, EffectClass.RuntimeRead],
        _ => [EffectClass.ReadOnlyAnalysis],
    };
}

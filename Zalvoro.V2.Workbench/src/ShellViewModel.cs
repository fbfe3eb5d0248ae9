namespace Zalvoro.V2.Local;

public enum ModalitaAssenso
{
    /// <summary>Ogni azione aspetta la sua conferma. Default.</summary>
    Manuale,
    /// <summary>Le letture passano da sole, qualunque strumento; le scritture di file aspettano.</summary>
    ModificheAiFile,
    Auto,
    Tutto,
    Officina,
}

public enum ResaDelFile { Nessuna, Immagine, Pdf, Testo }

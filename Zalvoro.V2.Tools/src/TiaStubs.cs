namespace Zalvoro.V2.Tools;

/// <summary>
/// Una sessione TIA Portal attiva. Il <b>PID è l'identità</b>: il nome del progetto
/// non distingue due istanze che aprono lo stesso <c>.ap20</c>.
/// </summary>
public sealed record TiaSession(int Pid, string ProjectName, string ProjectPath,
                                string Version, bool IsWorkingCopy = false, bool OwnedByZalvoro = false)
{
    public string Fingerprint => Core.Fingerprint.Of([Pid.ToString(), ProjectPath]);
}

/// <summary>
/// Un blocco del progetto: nome, famiglia, cartella, numero, protezione, istanza e linguaggio.
/// </summary>
public sealed record TiaBlock(string Name, string Kind, string Folder, int Number,
                              bool Protetto = false, string IstanzaDi = "", string Linguaggio = "");

/*
 * Builds the instruction text a model receives before the user's text for one project job. Per
 * joins four parts in a fixed order: the system prompt built from the project and its profile, the
 * interface-language instruction, a summary of what the project already holds, and the project's
 * standing rules. SommarioDelProgetto reports counts of documents, project-scoped facts and open
 * questions, and points the model to the tools that read that content. RegoleDelPonte fills the
 * project's name, customer and revision into a constant block of rules.
 */
using System.Linq;
using System.Text;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// Le istruzioni che riceve il modello prima di leggere il testo dell'utente.
/// </summary>
public static class IstruzioniDelLavoro
{
    /// <summary>
    /// L'istruzione completa ricevuta da un lavoro: chi è, cosa ha davanti, e
    /// cosa può sapere senza cominciare da capo.
    /// </summary>
    public static string Per(Workbench w, Project p)
    {
        var sb = new StringBuilder();
        // The profile is looked up by the project's id on the workbench, so each project can carry
        // its own profile into the base prompt.
        sb.AppendLine(SystemPrompt.Build(p, w.ProfiloDi(p.ProjectId)));
        // The language instruction depends only on the workbench's data root, not on the project.
        sb.AppendLine(LinguaInterfaccia.Istruzione(w.Options.DataRoot));
        sb.AppendLine();
        sb.AppendLine(SommarioDelProgetto(w, p));
        sb.AppendLine();
        // Append rather than AppendLine, so the whole instruction ends exactly where the rules
        // text ends, with no trailing line break.
        sb.Append(RegoleDelPonte(p));
        return sb.ToString();
    }

    /// <summary>
    /// Quello che il progetto già ha, e gli strumenti con cui leggerlo.
    /// </summary>
    public static string SommarioDelProgetto(Workbench w, Project p)
    {
        var docs = w.Documents.ForProject(p.ProjectId);
        // Only entries whose scope is Project are kept, so any entries of other scopes that
        // ContextFor returns are left out of the fact count.
        var fatti = w.Memory.ContextFor(p.TenantId, "", p.ProjectId)
            .Where(v => v.Scope == MemoryScope.Project)
            .ToList();
        var domande = w.Store.OpenQuestions(p.ProjectId);
        var sb = new StringBuilder();
        sb.AppendLine("## Quello che questa commessa sa gia'");
        sb.AppendLine($"- documenti importati: {docs.Count}");
        sb.AppendLine($"- fatti registrati: {fatti.Count}");
        sb.AppendLine($"- domande ancora aperte: {domande.Count}");
        // At most three open questions are listed, in the order OpenQuestions returns them: with
        // five open, the count line says 5 but only the first three appear, each as its subject
        // and what is missing.
        foreach (var dq in domande.Take(3)) sb.AppendLine($"  · {dq.Subject}: manca {dq.Missing}");
        sb.AppendLine();
        sb.AppendLine("Non hai qui dentro il contenuto: hai gli strumenti per leggerlo, e vanno usati PRIMA di chiedere qualcosa a una persona.");
        sb.AppendLine("- `leggi_memoria_progetto` per fatti, preferenze e domande, con la fonte;");
        sb.AppendLine("- `cerca_nelle_fonti` e `leggi_documento` per i documenti;");
        sb.AppendLine("- `elenca_skill` e `leggi_skill` per il metodo di un lavoro specifico.");
        sb.AppendLine("Una decisione presa in un'altra conversazione di QUESTA commessa e' recuperabile di li'. Di un'altra commessa no, e non deve esserlo.");
        // The summary holds only counts and a short list, never document or fact content, which
        // the model is told to fetch through the named tools.
        return sb.ToString();
    }

    /// <summary>
    /// Le regole della commessa che valgono per ogni lavoro.
    /// </summary>
    public static string RegoleDelPonte(Project p) =>
        $"## Dentro Zalvoro\r\n"
        + $"Stai lavorando alla commessa «{p.Name}» (cliente {p.Customer}, revisione {p.Revision}) dentro Zalvoro,\r\n"
        + "un ambiente di engineering PLC e SCADA.\r\n"
        + "\r\n"
        + "Gli strumenti industriali di Zalvoro sono l'unico modo per toccare la commessa: documenti,\r\n"
        + "modello del progetto, tag, sinottici, TIA Portal su copia di lavoro, pacchetti. Gli strumenti\r\n"
        + "nativi di shell e file NON vedono l'impianto e non vanno usati come scorciatoia.\r\n"
        + "\r\n"
        + "Regole che valgono sempre, e che gli strumenti fanno rispettare da soli:\r\n"
        + "- non esistono trasferimenti verso una CPU: nessun download, in nessun caso;\r\n"
        + "- ogni operazione di engineering avviene su una COPIA di lavoro, mai sull'originale;\r\n"
        + "- il servizio applica gli assensi e la modalità scelta: in Tutto le scritture previste\r\n"
        + "  sulla destinazione gestita proseguono senza domande preventive in chat; se il servizio\r\n"
        + "  nega una specifica operazione non aggirare il diniego con script o un altro strumento;\r\n"
        + "- un'operazione dall'esito incerto non si ripete: registra l'incertezza, ricostruisci lo\r\n"
        + "  stato con letture consentite e prosegui soltanto quando gli effetti sono accertati;\r\n"
        + "  chiedi alla persona solo quando serve un intervento o un'informazione non disponibile.\r\n"
        + "\r\n"
        + "I file allegati a un messaggio stanno nella cartella di lavoro e vanno letti: non sono\r\n"
        + "l'impianto, sono quello che ti e' stato messo in mano. Le immagini le vedi; gli altri\r\n"
        + "file li apri dal percorso che ti arriva con il messaggio.\r\n"
        + "\r\n"
        + "Quello che dici non è un risultato. Una compilazione è riuscita quando l'esito dello strumento\r\n"
        + "lo dice, non quando lo scrivi tu.";
}

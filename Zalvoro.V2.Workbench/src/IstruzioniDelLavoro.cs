/*
 * Assembles the assistant's working instructions for one job in a fixed order: the system prompt
 * built from the project and its profile, the interface-language instruction for the data root, a
 * summary of what the job already holds, and the workbench rules. The summary gives only counts
 * and up to three open questions, and it points the model to the reading tools instead of
 * including any content. Blank lines separate the later parts.
 */
using System.Linq;
using System.Text;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

public static class IstruzioniDelLavoro {

    /// <summary>
    /// Per calls SommarioDelProgetto and RegoleDelPonte, so a change to either one changes every
    /// set of instructions built here; the rules come last and are appended without a trailing line
    /// break.
    /// </summary>
    public static string Per(Workbench w, Project p) {
        var s = new StringBuilder();
        s.AppendLine(SystemPrompt.Build(p, w.ProfiloDi(p.ProjectId)));
        s.AppendLine(LinguaInterfaccia.Istruzione(w.Options.DataRoot));
        s.AppendLine();
        s.AppendLine(SommarioDelProgetto(w, p));
        s.AppendLine();
        s.Append(RegoleDelPonte(p));
        return s.ToString();
    }

    public static string SommarioDelProgetto(Workbench w, Project p) {
        var documenti = w.Documents.ForProject(p.ProjectId);
        // Only memory items with project scope are counted, so items of other scopes returned for
        // this tenant and user do not raise the fact count.
        var fatti = w.Memory.ContextFor(p.TenantId, w.Options.UserId, p.ProjectId)
            .Where(v => v.Scope == MemoryScope.ProjectFact)
            .ToList();
        var domande = w.Store.OpenQuestions(p.ProjectId);
        var s = new StringBuilder();
        s.AppendLine("## Quello che questa commessa sa gia'");
        s.AppendLine($"- documenti importati: {documenti.Count}");
        s.AppendLine($"- fatti registrati: {fatti.Count}");
        s.AppendLine($"- domande ancora aperte: {domande.Count}");
        // At most the first three open questions are listed, in the order OpenQuestions returns
        // them; the count line above still gives the full number.
        foreach (var q in domande.Take(3))
            s.AppendLine($"  · {q.Subject}: manca {q.Missing}");
        s.AppendLine();
        s.AppendLine("Non hai qui dentro il contenuto: hai gli strumenti per leggerlo, e vanno usati PRIMA di chiedere qualcosa a una persona.");
        s.AppendLine("- `leggi_memoria_progetto` per fatti, preferenze e domande, con la fonte;");
        s.AppendLine("- `cerca_nelle_fonti` e `leggi_documento` per i documenti;");
        s.AppendLine("- `elenca_skill` e `leggi_skill` per il metodo di un lavoro specifico.");
        s.AppendLine("Una decisione presa in un'altra conversazione di QUESTA commessa e' recuperabile di li'. Di un'altra commessa no, e non deve esserlo.");
        return s.ToString();
    }

    /// <summary>
    /// A raw interpolated string with two dollar signs, so only the doubled-brace holes are filled
    /// and single braces would stay literal; the project name, customer and revision are inserted
    /// as they are, without escaping.
    /// </summary>
    public static string RegoleDelPonte(Project p) =>
        $$"""
        ## Dentro Zalvoro
        Stai lavorando alla commessa «{{p.Name}}» (cliente {{p.Customer}}, revisione {{p.Revision}}) dentro Zalvoro,
        un ambiente di engineering per PLC e HMI.

        Gli strumenti industriali di Zalvoro sono l'unico modo per toccare la commessa: documenti,
        modello del progetto, sorgenti PLC, tag, TIA Portal su copia di lavoro. Gli strumenti
        nativi di shell e file NON vedono l'impianto e non vanno usati come scorciatoia.

        Regole che valgono sempre, e che gli strumenti fanno rispettare da soli:
        - non esistono trasferimenti verso una CPU: nessun download, in nessun caso;
        - ogni operazione di engineering avviene su una COPIA di lavoro, mai sull'originale;
        - il servizio applica gli assensi e la modalità scelta: in Tutto le scritture previste
          sulla destinazione gestita proseguono senza domande preventive in chat; se il servizio
          nega una specifica operazione non aggirare il diniego con script o un altro strumento;
        - un'operazione dall'esito incerto non si ripete: registra l'incertezza, ricostruisci lo
          stato con letture consentite e prosegui soltanto quando gli effetti sono accertati;
          chiedi alla persona solo quando serve un intervento o un'informazione non disponibile.

        I file allegati a un messaggio stanno nella cartella di lavoro e vanno letti: non sono
        l'impianto, sono quello che ti e' stato messo in mano. Le immagini le vedi; gli altri
        file li apri dal percorso che ti arriva con il messaggio.

        Quello che dici non è un risultato. Una compilazione è riuscita quando l'esito dello strumento
        lo dice, non quando lo scrivi tu.
        """;
}

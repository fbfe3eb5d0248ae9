/*
 * Opens a workbook and walks every worksheet in order, writing a text body where each sheet gets a
 * header line and each used row becomes its row number followed by tab-separated displayed values.
 * Every row spans the same column range, taken from the sheet's used area. The sheet and row
 * counters and the list of truncated sheets go into the closing note and the result's truncation
 * flag.
 */
using System.Text;
using ClosedXML.Excel;

namespace Zalvoro.V2.Documenti;

/// Legge un foglio elettronico cella per cella.
///
/// I valori mostrati dal foglio, non le formule: una formula andata in errore
/// oggi su un foglio esterno mostrerebbe un errore e il corpo vuoto o peggio
/// un valore ormai falso, rieseguire sarebbe un'altra scelta del professionista.
///
/// Il numero di riga è il primo elemento di ogni riga del corpo. Senza, una
/// citazione che punta a quella riga non troverebbe nulla: il passaggio
/// cercherebbe una frase del testo estratto e la troverebbe quando il punto
/// preciso di un foglio sono quattromila celle piene di intestazioni e di
/// valori uguali tra loro. Il numero non dice la cella, dice il punto preciso
/// nel quale il documento si è verificato: il passaggio mostra il foglio e
/// la riga alla quale rimanda.
///
/// Le righe di ogni foglio hanno un limite. Un database di centinaia di migliaia di
/// righe piene renderebbe il corpo una stringa di decine di milioni di
/// caratteri, cioè decine di megabyte letti e scartati a ogni chiamata del
/// modello, e andrebbero consumati anche i token: il processo dell'agente
/// resterebbe occupato da un solo documento. Il limite è netto e dichiarato
/// nella nota dell'estrazione di un foglio troncato:
/// quello che manca non è nel documento che l'agente sta leggendo, quindi
/// non debba aspettarselo.
public sealed class EstrattoreXlsx : IEstrattoreTesto {

	/// <summary>
	/// The limit applies per sheet, not per workbook: a sheet with 25000 used rows keeps its first
	/// 20000 and is reported with its full count of 25000.
	/// </summary>
	public const int RigheMassimePerFoglio = 20000;

	public IReadOnlyList<string> Estensioni => [".xlsx", ".xlsm"];

	public EsitoEstrazione Estrai(string percorso) {
		using var cartella = new XLWorkbook(percorso);
		var corpo = new StringBuilder();
		int fogli = 0, righe = 0;
		var troncati = new List<string>();

		foreach (var foglio in cartella.Worksheets) {
			fogli++;
			corpo.Append("--- foglio: ").Append(foglio.Name).AppendLine(" ---");
			// A sheet with no used cells has no used range and is marked "(vuoto)" instead of
			// listing rows.
			var usato = foglio.RangeUsed();
			if (usato is null) {
				corpo.AppendLine("(vuoto)").AppendLine();
				continue;
			}
			// The column bounds come from the whole used range. With a used area of B2:E9, every
			// row reads columns 2 to 5, even a row that only fills C.
			int pPrima = usato.FirstColumn().ColumnNumber();
			int pUltima = usato.LastColumn().ColumnNumber();
			// Blank rows are skipped, so row numbers in the body can jump.
			var righeUsate = usato.RowsUsed().ToList();
			if (righeUsate.Count > RigheMassimePerFoglio) {
				troncati.Add($"{foglio.Name} ({righeUsate.Count} righe)");
				righeUsate = righeUsate.Take(RigheMassimePerFoglio).ToList();
			}
			foreach (var riga in righeUsate) {
				// Only rows written to the body are counted, so rows cut by the limit are left out
				// of the note's total.
				righe++;
				var celle = Enumerable.Range(pPrima, pUltima - pPrima + 1)
					.Select(col => {
						var cella = foglio.Cell(riga.RowNumber(), col);
						string valore = cella.GetFormattedString();
						// An empty cell inside a merge takes the top-left cell's text, so a merged
						// header repeats across its columns.
						if (string.IsNullOrEmpty(valore) && cella.IsMerged())
							valore = cella.MergedRange()?.FirstCell().GetFormattedString() ?? "";
						// Tabs become spaces because the tab separates columns in the body.
						return valore.Replace('\t', ' ').Trim();
					})
					.ToList();
				// Le colonne vuote in fondo non dicono nulla e allargherebbero
				// ogni riga del corpo fino a trenta tabulazioni senza contenuto.
				while (celle.Count > 1 && celle[^1].Length == 0) celle.RemoveAt(celle.Count - 1);
				corpo.Append(riga.RowNumber()).Append('\t').AppendLine(string.Join("\t", celle));
			}
			corpo.AppendLine();
		}

		string nota = $"Foglio di calcolo: {fogli} fogli, {righe} righe. "
			+ "Ogni riga porta davanti il suo numero nel foglio, così una citazione punta alla cella vera e non alla riga del testo estratto. "
			+ "Le formule non vengono eseguite: si legge il valore mostrato.";
		if (troncati.Count > 0)
			nota += $" TRONCATO: {string.Join(", ", troncati)}. Oltre {RigheMassimePerFoglio} righe per foglio il resto non è stato letto, "
				+ "e quello che manca non è nel documento importato.";
		// The flag tells the caller whether any sheet was cut.
		return new EsitoEstrazione(corpo.ToString(), nota, troncati.Count > 0);
	}
}

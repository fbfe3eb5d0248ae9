namespace Zalvoro.V2.Local;

/// <summary>
/// Come si avvia il runtime del modello locale: l'eseguibile, il file del modello e il suo
/// modello di conversazione, la cartella di lavoro, la porta su 127.0.0.1, i thread, il nome con
/// cui il modello si presenta, la finestra di contesto e il gettone che le richieste devono portare.
/// </summary>
public sealed record AvvioProcessoAiLocale(
    string Eseguibile,
    string Modello,
    string Template,
    string Cartella,
    int Porta,
    int Thread,
    string Alias,
    int Contesto,
    string Gettone);

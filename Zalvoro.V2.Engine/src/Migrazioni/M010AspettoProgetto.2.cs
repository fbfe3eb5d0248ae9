namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// L'aspetto di una commessa: l'icona e il colore con cui la si riconosce nell'elenco.
///
/// Vuoti finche' non se ne sceglie uno. Sono due colonne di testo e non un'immagine.
/// </summary>
public sealed class M010AspettoProgetto : MigrazioneSql
{
    public override int Numero => 10;
    public override string Nome => "icona e colore della commessa nell'elenco";

    protected override string Sql => """
        ALTER TABLE projects ADD COLUMN icona  TEXT NOT NULL DEFAULT '';
        ALTER TABLE projects ADD COLUMN colore TEXT NOT NULL DEFAULT '';
        """;
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvoro.V2.Engine;

/// <summary>
/// La forma unica con cui ogni strumento dell'agente dichiara come è andata.
///
/// <b>Che cosa risolve.</b> Fino a qui l'esito era una stringa di testo decidere se proseguire, riformularla o
/// chiedere dava come risolta una chiamata che aveva fallito. La colonna <c>righe</c>
/// scritta nella tabella era già leggibile ed era la prova del fallimento (un
/// <c>update_param</c> su un'ancora ignota restituiva «0 righe aggiornate», e il messaggio
/// usciva lo stesso come successo), salvo il tempo di leggerla; su un risultato
/// di <c>list_params</c> o sul catalogo di un modello è inservibile. La forma unica è quello
/// che manca fuori dal registro: tenere il risultato a un estremo e l'esito dall'altro.
/// </summary>
public enum EsitoStrumento
{
    Riuscita,
    Sconosciuto,
    ArgomentiNonValidi,
    ServeAssenso,
    Negata,
    Fallita,
    Ignota,
}

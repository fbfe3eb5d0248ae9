/*
 * Sends project creation, hardware, operator-screen and tag requests to the same bridge through
 * Domanda, with each project-scoped call first checking for an attached session through Require.
 * Writing commands pass the write flag, so an unanswered write freezes the object. CreaProgetto is
 * the only call that registers a new owned session itself, and it does so only after checking that
 * the returned path lies under the managed destination. ApplicaTag adds its own freeze for
 * failures whose outcome cannot be verified.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

/// <summary>
/// L'engineering su TIA reale: gli stessi passi del simulato, detti al ponte.
/// </summary>
public sealed partial class AmbienteTiaReale :
    ITiaProjectEngineering,
    ITiaOwnershipEngineering,
    ITiaHardwareEngineering,
    IHmiTia,
    ITiaHmiEngineering,
    ITiaTagEditing
{
    public string DestinazioneProgetto(string nome, string operazione)
        => RegoleEngineeringTia.Destinazione(_radiceGestita, nome, operazione);

    public JsonElement CreaProgetto(string projectId, string nome, string operazione, string prove)
    {
        // Example: with destination D, an attached session inside D followed by a separator is
        // accepted; any other path, including a sibling folder whose name only starts with D, is
        // refused. The comparison ignores case.
        string destinazione = DestinazioneProgetto(nome, operazione);
        // Una sessione già collegata fuori dalla destinazione non si
        // sostituisce: si esige pulito prima.
        if (Attached(projectId) is { } gia && !gia.ProjectPath.StartsWith(destinazione + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("C'è già una sessione TIA collegata. Salvala e scollegala prima di creare un nuovo progetto: nessuna sessione utente viene sostituita.");
        JsonElement dato;
        TiaSession siglata;
        // Sent as a write; Domanda also marks this command as an engineering creation before
        // sending, so a lost reply leaves ownership to be re-read.
        dato = Domanda("crea_progetto", new { progetto = projectId, nome, operazione = RegoleEngineeringTia.Operazione(operazione), radiceGestita = _radiceGestita, prove }, AttesaScrittura, true).Clone();
        siglata = new(dato.GetProperty("pid").GetInt32(), Testo(dato, "nome"), Testo(dato, "percorso"), Versione, true, true);
        // All three must hold: inside the managed root, inside the destination, and owned
        // according to the bridge. Otherwise nothing is registered locally, and the re-read flag
        // raised by Domanda stays on.
        if (!Gestita(siglata.ProjectPath) || !siglata.ProjectPath.StartsWith(destinazione + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !Vero(dato, "posseduta"))
            throw new InvalidOperationException("Esito incerto: il nuovo progetto non corrisponde alla destinazione gestita. Non ripetere la creazione; verifica il PID e il percorso restituiti.");
        _collegate[projectId] = siglata;
        _istanzePossedute.Add(projectId);
        // Cleared because the instance just created is now recorded as owned; entries already in
        // the to-verify map are left untouched.
        _ownershipEngineeringDaRileggere = false;
        return dato;
    }

    public JsonElement CercaCatalogo(string projectId, string filtro, string compatibileCon, int inizio, int quanti)
    {
        Require(projectId);
        return Domanda("catalogo_hardware", new { progetto = projectId, filtro, compatibileCon, inizio, quanti }, AttesaLunga).Clone();
    }

    public JsonElement StatoEngineering(string projectId)
    {
        Require(projectId);
        return Domanda("stato_engineering", new { progetto = projectId }, AttesaNormale).Clone();
    }

    public JsonElement AggiungiDispositivo(string projectId, string typeIdentifier, string nome, string nomeElemento, string improntaHardware, string operazione, string prove)
    {
        Require(projectId);
        return Domanda("aggiungi_dispositivo", new { progetto = projectId, typeIdentifier, nome, nomeElemento, improntaHardware, operazione, prove, radiceCopie = RadicePer(projectId) }, AttesaScrittura, true).Clone();
    }

    public JsonElement InserisciModulo(string projectId, string padre, string typeIdentifier, string nome, int posizione, string improntaHardware, string operazione, string prove)
    {
        Require(projectId);
        return Domanda("inserisci_modulo", new { progetto = projectId, padre, typeIdentifier, nome, posizione, improntaHardware, operazione, prove, radiceCopie = RadicePer(projectId) }, AttesaScrittura, true).Clone();
    }

    public JsonElement CompilaHardware(string progetto, string dispositivo, string prova)
    {
        // Hardware compilation is sent as a write and is allowed only on a working copy.
        if (!Require(progetto).IsWorkingCopy) throw new InvalidOperationException("Compilazione hardware consentita soltanto sulla copia TIA verificata.");
        return Domanda("compila_hardware", new { progetto, dispositivo, prova, radiceCopie = RadicePer(progetto) }, AttesaScrittura, true).Clone();
    }
    /// <summary>
    /// Operator-screen inventory, export and readiness use the normal wait, compilation uses the
    /// long one, and only hmi_importa is sent as a write.
    /// </summary>
    public JsonElement InventarioHmi(string progetto, string dispositivo, string ambito, string tabella, int inizio, int quanti)
    { Require(progetto); return Domanda("hmi_inventario", new { progetto, dispositivo, ambito, tabella, inizio, quanti }, AttesaNormale).Clone(); }
    public JsonElement EsportaHmi(string progetto, string dispositivo, string tipo, string oggetto, string destinazione)
    { Require(progetto); return Domanda("hmi_esporta", new { progetto, dispositivo, tipo, oggetto, destinazione }, AttesaNormale).Clone(); }
    public JsonElement CompilaHmi(string progetto, string dispositivo, string prova)
    { Require(progetto); return Domanda("hmi_compila", new { progetto, dispositivo, prova, radiceCopie = RadicePer(progetto) }, AttesaLunga).Clone(); }
    /// <summary>
    /// Builds the operation key from the first 32 characters of Fingerprint.Sha256Text, applied to
    /// a JSON array of a fixed tag, the call's arguments, and Fingerprint.Sha256File of the source.
    /// </summary>
    public JsonElement ImportaHmi(string progetto, string dispositivo, string tipo, string oggetto, string sorgente, string improntaPrecedente, string cartellaArchivio)
        => ImportaHmiRegistrato(progetto, dispositivo, tipo, oggetto, sorgente, improntaPrecedente, cartellaArchivio,
            Fingerprint.Sha256Text(JsonSerializer.Serialize(new[] { "HMI_IMPORT_LEGACY_V1", progetto, dispositivo, tipo, oggetto, Fingerprint.Sha256File(sorgente), improntaPrecedente }))[..32]);
    public JsonElement ImportaHmiRegistrato(string progetto, string dispositivo, string tipo, string oggetto, string sorgente, string improntaPrecedente, string cartellaArchivio, string operazione)
    { Require(progetto); return Domanda("hmi_importa", new { progetto, dispositivo, tipo, oggetto, sorgente, improntaPrecedente, operazione, radiceCopie = RadicePer(progetto), archivio = cartellaArchivio }, AttesaScrittura, true).Clone(); }
    public JsonElement ProntezzaHmi(string progetto, string dispositivo)
    { Require(progetto); return Domanda("hmi_prontezza", new { progetto, dispositivo }, AttesaNormale).Clone(); }

    /// <summary>
    /// Tag planning is sent as a read with the normal 2-minute wait.
    /// </summary>
    public JsonElement PianificaTag(string progetto, string dispositivo, string modificheJson, string cartella)
    {
        Require(progetto);
        return Domanda("pianifica_tag", new { progetto, dispositivo, modificheJson, cartella, radiceCopie = RadicePer(progetto) }, AttesaNormale).Clone();
    }

    /// <summary>
    /// An I/O or JSON failure, or an error whose message says the result is uncertain, unanswered,
    /// closed or not to be repeated, freezes both this object and the shared freeze object with a
    /// do-not-repeat reason; all other errors pass through unchanged.
    /// </summary>
    public JsonElement ApplicaTag(string progetto, string dispositivo, string piano, string sha256Piano, string prove)
    {
        Require(progetto);
        try
        {
            JsonElement esito = Domanda("applica_tag", new { progetto, dispositivo, piano, sha256Piano, prove, radiceCopie = RadicePer(progetto) }, AttesaScrittura, true);
            return esito.Clone();
        }
        catch (Exception errore) when (errore is IOException or JsonException ||
            errore is InvalidOperationException &&
            (errore.Message.Contains("incerto", StringComparison.OrdinalIgnoreCase) ||
             errore.Message.Contains("senza risposta", StringComparison.OrdinalIgnoreCase) ||
             errore.Message.Contains("si è chiuso", StringComparison.OrdinalIgnoreCase) ||
             errore.Message.Contains("Non ripetere il piano", StringComparison.OrdinalIgnoreCase)))
        {
            // Which errors freeze depends on their message text; the original error is kept as the
            // inner exception.
            _congelato = true;
            _motivoDelGelo = "Scrittura dei tag PLC non completata con esito verificabile: non ripetere il piano. Rileggi le prove e verifica la copia in TIA prima di riconnettere. " + errore.Message;
            _gelo.Congela(_motivoDelGelo);
            throw new InvalidOperationException(_motivoDelGelo, errore);
        }
    }
}

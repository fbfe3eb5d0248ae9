using System.Runtime.InteropServices;

namespace Zalvoro.V2.Core;

/// <summary>
/// L'impronta di questa macchina come la vede Linux. Il callback che legge i
/// file viene passato da fuori, così la stessa logica gira identica sulla
/// macchina reale e con file finti.
/// </summary>
public static class ImprontaDiLinux
{
    /// <summary>Il seriale scritto nel device tree del Raspberry.</summary>
    public const string SerialeDeviceTree = "/sys/firmware/devicetree/base/serial-number";
    /// <summary>Il modello della scheda nel device tree: serve a dire &quot;questo è un Pi&quot;.</summary>
    public const string ModelloDeviceTree = "/sys/firmware/devicetree/base/model";
    /// <summary>Le compatibilità della scheda nel device tree.</summary>
    public const string CompatibileDeviceTree = "/sys/firmware/devicetree/base/compatible";
    /// <summary>Il file con la riga <c>Serial :</c>, dove il seriale del Raspberry si trova anche quando il device tree non lo porta.</summary>
    public const string CpuInfo = "/proc/cpuinfo";
    /// <summary>Il seriale della scheda madre esposto dal kernel via DMI.</summary>
    public const string SerialeDmi = "/sys/class/dmi/id/board_serial";
    /// <summary>La copia di quel seriale che l'unità systemd di Quaravia mette in /run, leggibile anche quando il DMI lo legge solo root.</summary>
    public const string CopiaDmi = "/run/quaraviav2-impronta/board_serial";
    /// <summary>L'identificativo stabile che systemd tiene su ogni Linux.</summary>
    public const string MachineId = "/etc/machine-id";
    /// <summary>La tabella dei montaggi del processo: è lì che si controlla se sopra machine-id è montato un altro file, o se la radice è un overlay con lo strato scrivibile in memoria.</summary>
    public const string MountInfo = "/proc/self/mountinfo";
    /// <summary>Il comando da suggerire quando Quaravia non riesce a prendere il seriale da sé: il percorso intero del binario e la cartella dati del servizio.</summary>
    public const string ComandoDaRoot = "sudo env QUARAVIA_DATI=/var/lib/quaraviav2 /opt/quaraviav2/QuaraviaV2 --codice-macchina";

    /// <summary>
    /// L'impronta di questa macchina, letta dai file veri.
    /// </summary>
    public static Impronta Questa() => Calcola(LeggiFile, RuntimeInformation.OSArchitecture == Architecture.Arm64);

    public static Impronta Calcola(Func<string, FileDiSistema> leggi, bool arm64)
    {
        var noti = new List<string>();

        // Prima la scheda, e solo su un ARM che sia davvero un Raspberry:
        // "ARM" da solo non basta, su una VM o su un server arm64 si passa
        // direttamente al DMI.
        if (arm64)
        {
            FileDiSistema model = leggi(ModelloDeviceTree);
            FileDiSistema compatibile = leggi(CompatibileDeviceTree);
            string? scheda = SchedaRaspberry(model, compatibile);
            if (scheda is not null)
            {
                FileDiSistema serialeDT = leggi(SerialeDeviceTree);
                bool devETemporaneo = serialeDT.Esito is EsitoFileDiSistema.Negato or EsitoFileDiSistema.Errore;
                if (serialeDT.Esito == EsitoFileDiSistema.Letto)
                {
                    Impronta primaIpotesi = ImprontaMacchina.DaRaspberry(
                        serialeDT.Testo,
                        "seriale del Raspberry, " + scheda + " (device tree)");
                    if (!primaIpotesi.Ignota)
                    {
                        return primaIpotesi;
                    }

                    noti.Add(primaIpotesi.Da);
                }
                else if (devETemporaneo)
                {
                    // Negato o Errore: prima si prova cpuinfo, e solo se anche
                    // quello non porta un seriale si conclude che la lettura
                    // non è riuscita, non che il seriale manchi.
                    noti.Add("seriale del Raspberry (device tree) non letto: " + Dettaglio(serialeDT));
                }

                FileDiSistema cpuinfoDT = leggi(CpuInfo);
                if (cpuinfoDT.Esito == EsitoFileDiSistema.Letto)
                {
                    string? riga = RigaSerial(cpuinfoDT.Testo);
                    if (riga is not null)
                    {
                        Impronta secondaIpotesi = ImprontaMacchina.DaRaspberry(
                            riga,
                            "seriale del Raspberry, " + scheda + " (/proc/cpuinfo)");
                        if (!secondaIpotesi.Ignota)
                        {
                            return secondaIpotesi;
                        }

                        noti.Add(secondaIpotesi.Da);
                    }
                }

                if (devETemporaneo)
                {
                    return new Impronta(
                        "",
                        string.Join("; ", noti) + ": la lettura del seriale non è riuscita, e questo non dice che il seriale manchi",
                        "Raspberry", true);
                }
            }
            else if (Fallita(model) || Fallita(compatibile))
            {
                return new Impronta(
                    "", 
                    "device tree (" + ModelloDeviceTree + ") presente ma non letto: " + Dettaglio(Fallita(model) ? model : compatibile) +
                    "; la lettura non è riuscita, e questo non dice che la macchina non sia un Raspberry", "Raspberry", true);
            }
        }

        FileDiSistema seriale = leggi(SerialeDmi);
        if (seriale.Esito == EsitoFileDiSistema.Letto)
        {
            Impronta dmi = ImprontaMacchina.Da(seriale.Testo, "scheda madre (DMI)");
            if (!dmi.Ignota)
            {
                return dmi;
            }

            noti.Add(dmi.Da);
        }
        else if (seriale.Esito is EsitoFileDiSistema.Negato or EsitoFileDiSistema.Errore)
        {
            // La lettura di board_serial non è riuscita: questo non significa
            // che il seriale manchi. Si prova la copia che l'unità systemd
            // mette in /run.
            FileDiSistema copia = leggi(CopiaDmi);
            if (copia.Esito == EsitoFileDiSistema.Letto)
            {
                Impronta copiata = ImprontaMacchina.Da(copia.Testo,
                    "scheda madre (DMI, copiato da systemd in " + CopiaDmi + ")");
                if (!copiata.Ignota)
                {
                    return copiata;
                }

                noti.Add(copiata.Da);
            }
            else
            {
                return new Impronta(
                    "",
                    "scheda madre (DMI): " + SerialeDmi + " c'è ma " +
                    (seriale.Esito == EsitoFileDiSistema.Negato ? "lo legge solo root" : "non si legge (" + seriale.Dettaglio + ")") +
                    ", e la copia che l'unità systemd di Quaravia mette in " + CopiaDmi + " non c'è" +
                    (copia.Esito == EsitoFileDiSistema.Assente ? "" : " o non si legge (" + Dettaglio(copia) + ")") +
                    ". Avvia Quaravia con l'unità systemd installata, oppure chiedi il codice da root, con " +
                    "il percorso intero e la cartella dati del servizio («" + ComandoDaRoot + "»): " +
                    "la lettura del seriale non è riuscita, e questo non dice che il seriale manchi",
                    "scheda madre", true);
            }
        }
        else
        {
            noti.Add("scheda madre (DMI) assente");
        }

        FileDiSistema macchina = leggi(MachineId);
        Impronta id = macchina.Esito == EsitoFileDiSistema.Letto
            ? ImprontaMacchina.DaLinux(macchina.Testo, "identificativo di installazione di Linux (" + MachineId + ")")
            : new Impronta(
                "",
                "identificativo di installazione di Linux (" + MachineId + ") " +
                (macchina.Esito == EsitoFileDiSistema.Assente ? "assente" : "non letto: " + Dettaglio(macchina)),
                "Linux", false);
        if (!id.Ignota)
        {
            string? rischio = Transitorio(leggi, macchina.Testo);
            if (rischio is not null)
            {
                return new Impronta("", rischio, "Linux", false);
            }

            return id;
        }

        noti.Add(id.Da);
        return new Impronta("", string.Join("; ", noti), "scheda madre", false);
    }

    /// <summary>
    /// Il nome della scheda se la macchina è un Raspberry, altrimenti null.
    /// Il Raspberry è riconosciuto dal nome nel modello oppure da una voce
    /// &quot;raspberrypi,&quot; fra le compatibilità del device tree.
    /// </summary>
    internal static string? SchedaRaspberry(FileDiSistema modello, FileDiSistema compatibile)
    {
        string model = modello.Esito == EsitoFileDiSistema.Letto ? modello.Testo.Replace('\0', ' ').Trim() : "";
        string compat = compatibile.Esito == EsitoFileDiSistema.Letto ? compatibile.Testo : "";
        bool perNome = model.Contains("Raspberry Pi", StringComparison.OrdinalIgnoreCase);
        bool perCompatibile = compat.Split('\0').Any(v => v.Trim().StartsWith("raspberrypi,", StringComparison.OrdinalIgnoreCase));
        if (!perNome && !perCompatibile)
        {
            return null;
        }

        return model.Length > 0 ? model : "Raspberry Pi";
    }

    /// <summary>
    /// Se machine-id cambierebbe al riavvio, il motivo; altrimenti null.
    /// Succede quando sopra il file è montato un altro file, oppure quando la
    /// radice è un overlay con lo strato scrivibile in memoria e gli strati
    /// sotto non portano lo stesso identificativo.
    /// </summary>
    internal static string? Transitorio(Func<string, FileDiSistema> leggi, string letto)
    {
        FileDiSistema tabella = leggi(MountInfo);
        if (tabella.Esito != EsitoFileDiSistema.Letto)
        {
            return null;
        }

        List<Montaggio> punti = PuntiDiMontaggio(tabella.Testo);
        Montaggio? sopra = punti.FirstOrDefault(p => p.Punto == MachineId);
        if (sopra is not null && sopra.Punto?.Length > 0)
        {
            return "identificativo di installazione di Linux (" + MachineId + ") non stabile: sopra il file è montato " +
                   "un altro file (" + sopra.Tipo + (sopra.Origine.Length > 0 ? ", " + sopra.Origine : "") + ") — è quello " +
                   "che fa systemd quando /etc è in sola lettura e il file è vuoto, e genera un identificativo nuovo a ogni avvio —, quindi il codice cambierebbe. " +
                   "Con il file system scrivibile scrivi l'identificativo una volta per tutte («sudo systemd-machine-id-setup», che lo mette in /etc/machine-id) e poi chiudi l'immagine; " +
                   "con la radice in un overlay volatile, anche la cartella dati di Quaravia va su una partizione che resta, altrimenti al riavvio sparisce la licenza stessa.";
        }

        Montaggio? radice = punti.FirstOrDefault(p => p.Punto == "/" && p.Tipo == "overlay");
        if (radice is not null && radice.Punto?.Length > 0)
        {
            string? upper = Opzione(radice.Opzioni, "upperdir");
            string?[] lower = (Opzione(radice.Opzioni, "lowerdir") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries);
            if (upper is not null && Contenitore(punti, upper) is Montaggio sopraSu && sopraSu.Tipo is "tmpfs" or "ramfs")
            {
                bool persistente = false;
                foreach (string? strato in lower)
                {
                    FileDiSistema sotto = leggi(strato!.TrimEnd('/') + MachineId);
                    if (sotto.Esito != EsitoFileDiSistema.Assente)
                    {
                        persistente = sotto.Esito == EsitoFileDiSistema.Letto && string.Equals(sotto.Testo.Trim(), letto.Trim(), StringComparison.OrdinalIgnoreCase);
                        break;
                    }
                }

                if (!persistente)
                {
                    return "identificativo di installazione di Linux (" + MachineId + ") non stabile: la radice è un overlay " +
                           "con lo strato scrivibile in memoria (" + upper + ", " + sopraSu.Tipo + ") e lo strato che resta non porta " +
                           "lo stesso identificativo, quindi al riavvio il codice cambierebbe. Con il file system scrivibile scrivi l'identificativo una volta per tutte («sudo systemd-machine-id-setup», che lo mette in /etc/machine-id) e poi chiudi l'immagine; con la radice in un overlay volatile, anche la cartella dati di Quaravia va su una partizione che resta, altrimenti al riavvio sparisce la licenza stessa.";
                }
            }
        }

        return null;
    }

    /// <summary>I punti di montaggio di una tabella come Linux la serve: una riga per montaggio, con i campi separati da spazi e un &quot;-&quot; prima del tipo, dell&apos;origine e delle opzioni del file system. Le righe che non hanno questa forma vengono scartate.</summary>
    private static List<Montaggio> PuntiDiMontaggio(string testo)
    {
        var punti = new List<Montaggio>();
        foreach (string riga in testo.Split('\n'))
        {
            string[] campi = riga.Split(' ');
            int separa = Array.IndexOf(campi, "-");
            if (campi.Length >= 5 && separa >= 5 && separa + 1 < campi.Length)
            {
                punti.Add(new Montaggio(
                    Sfuggito(campi[4]),
                    campi[separa + 1],
                    separa + 2 < campi.Length ? Sfuggito(campi[separa + 2]) : "",
                    separa + 3 < campi.Length ? campi[separa + 3] : ""));
            }
        }

        return punti;
    }

    /// <summary>I caratteri speciali di mountinfo escono come sequenze ottali: spazio, tabulazione, a capo e barra rovesciata tornano quello che sono.</summary>
    private static string Sfuggito(string s) => s.Replace("\\040", " ").Replace("\\011", "\t").Replace("\\012", "\n").Replace("\\134", "\\");

    /// <summary>Un'opzione di un overlay, cercata per nome e ripulita dalle sequenze ottali.</summary>
    private static string? Opzione(string opzioni, string nome)
    {
        foreach (string o in opzioni.Split(','))
        {
            if (o.StartsWith(nome + "=", StringComparison.Ordinal))
            {
                return Sfuggito(o[(nome.Length + 1)..]);
            }
        }

        return null;
    }

    /// <summary>Il montaggio più specifico che contiene <paramref name="percorso"/>: il punto esatto, oppure il più lungo fra quelli di cui è una sottocartella.</summary>
    private static Montaggio? Contenitore(List<Montaggio> punti, string percorso) =>
        punti.Where(p => percorso == p.Punto || percorso.StartsWith(p.Punto.TrimEnd('/') + "/", StringComparison.Ordinal)).OrderByDescending(p => p.Punto.Length).FirstOrDefault();

    private static bool Fallita(FileDiSistema f) => f.Esito is EsitoFileDiSistema.Negato or EsitoFileDiSistema.Errore;

    /// <summary>Il valore della riga &quot;Serial :&quot; di /proc/cpuinfo, anche con gli spazi intorno ai due punti; null se manca o è vuoto.</summary>
    internal static string? RigaSerial(string cpuinfo)
    {
        foreach (string riga in cpuinfo.Split('\n'))
        {
            int separa = riga.IndexOf(':');
            if (separa >= 0 && riga[..separa].Trim().Equals("Serial", StringComparison.OrdinalIgnoreCase))
            {
                string serie = riga[(separa + 1)..].Trim();
                return serie.Length > 0 ? serie : null;
            }
        }

        return null;
    }

    /// <summary>La parte leggibile di un esito non letto: &quot;assente&quot;, &quot;permesso negato&quot; o il dettaglio del sistema.</summary>
    private static string Dettaglio(FileDiSistema f) => f.Esito switch
    {
        EsitoFileDiSistema.Assente => "assente",
        EsitoFileDiSistema.Negato => "permesso negato",
        _ => f.Dettaglio.Length > 0 ? f.Dettaglio : "errore di lettura",
    };

    /// <summary>
    /// Lettura di un file del sistema, che tiene distinti l&apos;assenza, il
    /// permesso negato e gli altri errori di lettura.
    /// </summary>
    public static FileDiSistema LeggiFile(string percorso)
    {
        try
        {
            return FileDiSistema.Letto(File.ReadAllText(percorso));
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return FileDiSistema.Assente;
        }
        catch (UnauthorizedAccessException)
        {
            return new FileDiSistema(EsitoFileDiSistema.Negato);
        }
        catch (Exception e) when (e is IOException or NotSupportedException or System.Security.SecurityException)
        {
            return new FileDiSistema(EsitoFileDiSistema.Errore, "", e.Message);
        }
    }

    /// <summary>Un punto di montaggio di una tabella della forma di mountinfo.</summary>
    private sealed record Montaggio(string Punto, string Tipo, string Origine, string Opzioni);
}

using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Quaravia.Tunnel;

public sealed partial class SessionePostazione
{
    /// <summary>
    /// Porta la sessione dall'inizio alla fine: stretta di mano, identita' del tecnico, consenso
    /// (dell'amministratore, o della regola <see cref="OpzioniPostazione.SenzaConferma"/>), poi i flussi
    /// e la rete finche' una delle due parti chiude, la durata scade o <paramref name="ct"/> interrompe.
    /// </summary>
    /// <returns>Il motivo della chiusura.</returns>
    public async Task<string> EseguiAsync(CancellationToken ct = default)
    {
        using var interruzione = ct.Register(Interrompi);
        Cambia(StatoPostazione.Stretta);
        Registra(TipoEventoAssistenza.TecnicoCollegato,
            $"Il tecnico {_opzioni.Tecnico} e' arrivato {_opzioni.Ingresso}: stretta di mano in corso.");

        Stretta.Esito stretta;
        try
        {
            using var attesa = CancellationTokenSource.CreateLinkedTokenSource(_ingresso.Token);
            attesa.CancelAfter(_opzioni.AttesaStretta);
            stretta = await Stretta.ComePostazioneAsync(_trasporto, attesa.Token);
        }
        catch (Exception e)
        {
            if (!Chiusa)
                Chiudi(e is OperationCanceledException
                    ? $"la stretta di mano non si e' conclusa entro {Durata(_opzioni.AttesaStretta)}"
                    : $"stretta di mano non riuscita: {e.Message}", avvisa: false);
            return await Fine(null);
        }
        _canale = stretta.Canale;
        _trascritto = stretta.Trascritto;
        CodiceVerifica = stretta.CodiceVerifica;
        if (Chiusa) return await Fine(null);
        var ricezione = CicloRicezioneAsync();

        (IdentitaVerificata? Identita, string? Perche) chi;
        try { chi = await IdentitaAsync(); }
        catch (OperationCanceledException) { return await Fine(ricezione); }

        Cambia(StatoPostazione.AttesaConsenso);
        var (decisa, nota) = await DecidiSenzaConfermaAsync(chi.Identita, chi.Perche);
        if (decisa is false || Chiusa) return await Fine(ricezione);
        if (decisa is null && !await ChiediAllAmministratoreAsync(chi.Identita, chi.Perche, nota))
            return await Fine(ricezione);

        if (!await MandaIlConsensoAsync()) return await Fine(ricezione);
        _ = ScadenzaAsync(DurataSessione);
        await Task.WhenAny(ricezione, _chiusura.Task);
        return await Fine(ricezione);
    }

    /// <summary>
    /// La regola senza conferma, se c'e': <c>true</c> consentita senza chiedere, <c>false</c> rifiutata
    /// (e la sessione chiusa), <c>null</c> decide l'amministratore, con la nota del perche'.
    /// </summary>
    private async Task<(bool? Decisa, string? Nota)> DecidiSenzaConfermaAsync(IdentitaVerificata? identita, string? perche)
    {
        if (_opzioni.SenzaConferma is not { } regola) return (null, null);
        if (identita is null)
        {
            var nota = "vale solo per un tecnico che presenta una chiave d'identita' valida: " + perche;
            Registra(TipoEventoAssistenza.SenzaConfermaNonApplicato, $"Consenso senza conferma non applicato: {nota}. Decide l'amministratore.");
            return (null, nota);
        }
        DecisioneSenzaConferma d;
        try { d = regola(identita, _opzioni.Tecnico); }
        catch (Exception e) { d = DecisioneSenzaConferma.Chiedi("la regola senza conferma non ha deciso: " + e.Message); }
        switch (d.Esito)
        {
            case EsitoSenzaConferma.Consenti:
                lock (_gate)
                {
                    _bersagliSessione = d.Bersagli ?? _bersagliSessione;
                    _opzioniRete = d.Rete ?? _opzioniRete;
                    _durataSessione = d.Durata ?? _durataSessione;
                }
                ConsensoAutomatico = true;
                Registra(TipoEventoAssistenza.ConsensoAutomatico,
                    $"Consenso dato senza conferma alla chiave {identita.Impronta} (conto {identita.Conto}, modo {identita.Modo}): {d.Motivo}. " +
                    $"Codice di verifica {CodiceVerifica}, modo {Modo}, per al massimo {Durata(DurataSessione)}.");
                return (true, null);
            case EsitoSenzaConferma.Rifiuta:
                Registra(TipoEventoAssistenza.ConsensoNegato, $"Sessione rifiutata senza conferma: {d.Motivo}.");
                await NegaAsync(d.Motivo);
                return (false, null);
            default:
                Registra(TipoEventoAssistenza.SenzaConfermaNonApplicato, $"Consenso senza conferma non applicato: {d.Motivo}. Decide l'amministratore.");
                return (null, d.Motivo);
        }
    }

    /// <summary>Chiede all'amministratore; senza risposta entro <see cref="OpzioniPostazione.AttesaConsenso"/> e' un no.</summary>
    private async Task<bool> ChiediAllAmministratoreAsync(IdentitaVerificata? identita, string? perche, string? nota)
    {
        var richiesta = new RichiestaConsenso(_opzioni.Tecnico, CodiceVerifica!, Bersagli, DurataSessione,
            TestoConsenso(_opzioni.Tecnico, Bersagli, DurataSessione, ReteSessione), Modo, ReteSessione?.Info, identita, nota);
        Registra(TipoEventoAssistenza.ConsensoChiesto,
            $"Consenso chiesto all'amministratore (modo {Modo}, codice di verifica {CodiceVerifica}). " +
            (identita is null ? $"Nessuna identita' del tecnico: {perche}." : $"Chiave d'identita' del tecnico {identita.Impronta}."));
        bool si;
        string? no = null;
        try
        {
            using var attesa = CancellationTokenSource.CreateLinkedTokenSource(_ingresso.Token);
            attesa.CancelAfter(_opzioni.AttesaConsenso);
            si = await _chiediConsenso(richiesta, attesa.Token).WaitAsync(attesa.Token);
        }
        catch (OperationCanceledException) when (!Chiusa)
        {
            si = false;
            no = $"nessuna risposta dell'amministratore entro {Durata(_opzioni.AttesaConsenso)}";
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception e)
        {
            si = false;
            no = "la richiesta di consenso non e' arrivata all'amministratore: " + e.Message;
        }
        if (Chiusa) return false;
        if (si) return true;
        no ??= "l'amministratore della postazione non ha dato il consenso";
        Registra(TipoEventoAssistenza.ConsensoNegato, $"Consenso negato: {no}.");
        await NegaAsync(no);
        return false;
    }

    private async Task NegaAsync(string motivo)
    {
        await InviaSilenziosoAsync(Messaggio.ConTesto(TipoMessaggio.Rifiuto, 0, motivo));
        Chiudi("consenso negato: " + motivo, avvisa: false);
    }

    /// <summary>
    /// Fissa la scadenza, manda al tecnico il consenso (con l'abbinamento e la firma della postazione, se
    /// ci sono) e apre la sessione. Lo stato diventa attivo prima dell'invio: la prima richiesta del tecnico
    /// puo' arrivare appena il consenso e' partito.
    /// </summary>
    private async Task<bool> MandaIlConsensoAsync()
    {
        var scade = _tempo.GetUtcNow() + DurataSessione;
        ScadeIl = scade;
        AbbinamentoPostazione? abbinamento;
        string? firma;
        try
        {
            abbinamento = _opzioni.Abbinamento?.Invoke();
            firma = _opzioni.FirmaPostazione?.Invoke(IdentitaAssistenza.DatiDellaPostazione(_trascritto, _opzioni.IdPostazione));
        }
        catch (Exception e)
        {
            Chiudi("abbinamento o firma della postazione non riusciti: " + e.Message, avvisa: true);
            return false;
        }
        var consenso = new ConsensoPostazione(Bersagli, scade, Modo, _opzioni.IdPostazione, ReteSessione?.Info,
            ConsensoAutomatico, abbinamento, firma);
        if (!ConsensoAutomatico)
            Registra(TipoEventoAssistenza.ConsensoDato,
                $"Consenso dato dall'amministratore: modo {Modo}, fino a {scade:yyyy-MM-dd HH:mm} UTC, bersagli: " +
                (Bersagli.Count == 0 ? "nessuno" : string.Join(", ", Bersagli.Select(Descrivi))) + ".");
        Cambia(StatoPostazione.Attiva);
        await InviaSilenziosoAsync(new Messaggio(TipoMessaggio.Consenso, 0, consenso.InJson()));
        if (abbinamento is not null && !Chiusa) _opzioni.AbbinamentoInviato?.Invoke(abbinamento);
        return !Chiusa;
    }

    /// <summary>Riceve dal tecnico e smista, finche' la sessione e' aperta.</summary>
    private async Task CicloRicezioneAsync()
    {
        var ct = _ingresso.Token;
        try
        {
            while (!Chiusa)
            {
                byte[]? dati;
                try { dati = await _canale!.RiceviAsync(ct); }
                catch (OperationCanceledException) { return; }
                catch (CanaleCompromessoException e)
                {
                    Registra(TipoEventoAssistenza.CanaleCompromesso,
                        $"Canale con il tecnico compromesso: {e.Message}. La sessione si chiude.");
                    Chiudi("canale compromesso: " + e.Message, avvisa: false);
                    return;
                }
                if (dati is null)
                {
                    Chiudi(_canale.MotivoChiusura ?? "il tecnico ha chiuso il collegamento", avvisa: false);
                    return;
                }
                if (!await SmistaAsync(Messaggio.Decodifica(dati))) return;
            }
        }
        catch (ProtocolloViolatoException e) { Chiudi("il programma del tecnico non segue il protocollo: " + e.Message, avvisa: true); }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        { Chiudi("collegamento con il tecnico caduto: " + e.Message, avvisa: false); }
    }

    /// <returns>Falso quando la sessione e' chiusa e non si riceve piu'.</returns>
    private async Task<bool> SmistaAsync(Messaggio msg)
    {
        switch (msg.Tipo)
        {
            case TipoMessaggio.Apri: return await ApriAsync(msg);
            case TipoMessaggio.Dati: return await DatiDalTecnicoAsync(msg);
            case TipoMessaggio.FineFlusso:
                FlussoPostazione? f;
                lock (_gate) _flussi.TryGetValue(msg.Flusso, out f);
                if (f is not null) ChiudiFlusso(f, "chiuso dal tecnico", avvisa: false);
                return true;
            case TipoMessaggio.Chiudi:
                Chiudi("chiusa dal tecnico" + (msg.Corpo.Length > 0 ? ": " + msg.Testo : ""), avvisa: false);
                return false;
            case TipoMessaggio.AnnuncioMac: return await ApriReteAsync(msg);
            case TipoMessaggio.AnnuncioIp: return await AnnuncioIpAsync(msg);
            case TipoMessaggio.Trama:
                await TramaDalTecnicoAsync(msg);
                return !Chiusa;
            case TipoMessaggio.Identita:
                IdentitaRicevuta(msg);
                return true;
            default:
                throw new ProtocolloViolatoException($"messaggio di tipo {(byte)msg.Tipo} che la postazione non conosce");
        }
    }

    /// <summary>
    /// Dati del tecnico per il bersaglio di un flusso. Un bersaglio che non li prende entro
    /// <see cref="OpzioniPostazione.AttesaScrittura"/> perde il flusso: gli altri non aspettano lui.
    /// </summary>
    private async Task<bool> DatiDalTecnicoAsync(Messaggio msg)
    {
        FlussoPostazione? f;
        lock (_gate) _flussi.TryGetValue(msg.Flusso, out f);
        // Un flusso gia' chiuso di qua: i dati ancora in viaggio si lasciano cadere.
        if (f?.Rete is not { } rete) return !Chiusa;
        try
        {
            using var attesa = CancellationTokenSource.CreateLinkedTokenSource(f.Annulla.Token);
            attesa.CancelAfter(_opzioni.AttesaScrittura);
            await rete.WriteAsync(msg.Corpo, attesa.Token);
            Interlocked.Add(ref f.VersoBersaglio, msg.Corpo.Length);
        }
        catch (OperationCanceledException) when (!f.Annulla.IsCancellationRequested)
        { ChiudiFlusso(f, $"il bersaglio non ha preso i dati entro {Durata(_opzioni.AttesaScrittura)}", avvisa: true); }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        { ChiudiFlusso(f, "scrittura verso il bersaglio non riuscita: " + e.Message, avvisa: true); }
        return !Chiusa;
    }

    /// <summary>
    /// Collega il flusso al suo bersaglio entro <see cref="OpzioniPostazione.AttesaCollegamento"/>, lo dice al
    /// tecnico e poi pompa dal bersaglio verso il tecnico. Un bersaglio che non risponde e' un rifiuto.
    /// </summary>
    private async Task ApriVersoIlBersaglioAsync(FlussoPostazione f)
    {
        var b = f.Bersaglio;
        var tcp = new TcpClient();
        lock (_gate) f.Tcp = tcp;
        try
        {
            using var attesa = CancellationTokenSource.CreateLinkedTokenSource(f.Annulla.Token);
            attesa.CancelAfter(_opzioni.AttesaCollegamento);
            await tcp.ConnectAsync(b.Host, b.Porta, attesa.Token);
            tcp.NoDelay = true;
        }
        catch (Exception e)
        {
            bool giaChiuso;
            lock (_gate)
            {
                giaChiuso = f.Chiuso;
                f.Chiuso = true;
                _flussi.Remove(f.Id);
            }
            tcp.Dispose();
            if (giaChiuso || Chiusa) return;
            var perche = e is OperationCanceledException
                ? $"il bersaglio non ha risposto entro {Durata(_opzioni.AttesaCollegamento)}"
                : $"il bersaglio non accetta il collegamento: {e.Message}";
            await RifiutaAsync(TipoEventoAssistenza.FlussoRifiutato, "bersaglioNonRaggiungibile",
                $"Flusso {f.Id} verso {Descrivi(b)} non aperto: {perche}.",
                Messaggio.ConTesto(TipoMessaggio.Negato, f.Id, perche), f.Id, b.Indice);
            return;
        }
        bool chiuso;
        lock (_gate)
        {
            chiuso = f.Chiuso;
            if (!chiuso)
            {
                f.Rete = tcp.GetStream();
                f.Aperto = true;
                RicordaCapoLocale(tcp);
            }
        }
        if (chiuso)
        {
            tcp.Dispose();
            return;
        }
        Registra(TipoEventoAssistenza.FlussoAperto, $"Flusso {f.Id} aperto verso {Descrivi(b)}.", f.Id, b.Indice);
        await InviaSilenziosoAsync(new Messaggio(TipoMessaggio.Aperto, f.Id, ReadOnlyMemory<byte>.Empty));
        await PompaDalBersaglioAsync(f);
    }
}

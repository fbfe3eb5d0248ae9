# -*- coding: utf-8 -*-
# Lo script fisso che l'IDE (CODESYS, o Machine Expert Logic Builder) esegue per conto di Zalvoro.
# Scritto per l'interprete dello scripting dell'IDE (IronPython 2.7) e per Python 3.
#
# La richiesta e' nel file indicato da ZALVORO_RICHIESTA: righe «chiave=base64», commenti con «#».
# Chiavi sempre presenti: operazione, uscita (il file JSON della risposta), percorso (il .project).
# La risposta: {"ok": true, "dato": {...}} oppure {"ok": false, "errore": "..."}.
# Le operazioni: apri, dispositivi, unita, variabili, compila, esporta, importa.
import base64
import io
import json
import os
import re
import sys

# Gli oggetti dello scripting dell'IDE: nell'IDE sono gia' fra i nomi globali.
try:
    projects
except NameError:
    from scriptengine import projects, system  # noqa: F401


def leggi_richiesta():
    campi = {}
    with io.open(os.environ["ZALVORO_RICHIESTA"], "r", encoding="utf-8") as f:
        for riga in f:
            riga = riga.strip()
            if not riga or riga.startswith("#"):
                continue
            chiave, valore = riga.split("=", 1)
            campi[chiave] = base64.b64decode(valore).decode("utf-8")
    return campi


def scrivi_risposta(uscita, documento):
    testo = json.dumps(documento, ensure_ascii=True)
    with io.open(uscita, "w", encoding="utf-8") as f:
        f.write(u"" + testo)


def testo_di(oggetto, quale):
    if quale == "dichiarazione":
        if not getattr(oggetto, "has_textual_declaration", False):
            return u""
        return oggetto.textual_declaration.text
    if not getattr(oggetto, "has_textual_implementation", False):
        return u""
    return oggetto.textual_implementation.text


INTESTAZIONE = re.compile(r"^\s*(FUNCTION_BLOCK|FUNCTION|PROGRAM)\s+(?:(?:PUBLIC|PRIVATE|PROTECTED|INTERNAL|FINAL|ABSTRACT)\s+)*([A-Za-z_][A-Za-z0-9_]*)", re.I | re.M)


def tipo_di(oggetto):
    dich = testo_di(oggetto, "dichiarazione")
    m = INTESTAZIONE.search(dich)
    if m:
        return m.group(1).upper()
    if re.search(r"^\s*VAR_GLOBAL\b", dich, re.I | re.M):
        return "GVL"
    return ""


def contenitore_di(oggetto):
    parti = []
    p = oggetto.parent
    while p is not None and not getattr(p, "is_project", False):
        parti.insert(0, p.get_name())
        p = p.parent
    return u"/".join(parti)


def dispositivi(progetto):
    return [o for o in progetto.get_children(False) if getattr(o, "is_device", False)]


def applicazioni(progetto, dispositivo):
    scelti = dispositivi(progetto)
    if dispositivo:
        scelti = [d for d in scelti if d.get_name() == dispositivo]
        if not scelti:
            raise Exception(u"Nessun dispositivo «%s» nel progetto." % dispositivo)
    app = []
    for d in scelti:
        app.extend([o for o in d.get_children(True) if getattr(o, "is_application", False)])
    if not app:
        raise Exception(u"Nessuna applicazione nel progetto.")
    if len(app) > 1 and not dispositivo:
        raise Exception(u"Piu' applicazioni nel progetto: indica il dispositivo.")
    return app


def oggetti_testuali(app):
    return [o for o in app.get_children(True) if getattr(o, "has_textual_declaration", False)]


def trova(app, nome):
    for o in oggetti_testuali(app):
        if o.get_name().lower() == nome.lower():
            return o
    return None


def op_apri(progetto, campi):
    nome = os.path.splitext(os.path.basename(campi["percorso"]))[0]
    return {"nome": nome}


def op_dispositivi(progetto, campi):
    fuori = []
    for d in dispositivi(progetto):
        ident = d.get_device_identification()
        fuori.append({"id": d.get_name(), "nome": d.get_name(), "modello": ident.type, "firmware": ident.version})
    return {"dispositivi": fuori}


def op_unita(progetto, campi):
    fuori = []
    for app in applicazioni(progetto, campi.get("dispositivo", "")):
        for o in oggetti_testuali(app):
            tipo = tipo_di(o)
            if tipo in ("PROGRAM", "FUNCTION_BLOCK", "FUNCTION"):
                fuori.append({"nome": o.get_name(), "tipo": tipo, "contenitore": contenitore_di(o),
                              "linguaggio": "ST" if getattr(o, "has_textual_implementation", False) else ""})
    return {"unita": fuori}


def op_variabili(progetto, campi):
    tabella = campi.get("tabella", "")
    fuori = []
    for app in applicazioni(progetto, campi.get("dispositivo", "")):
        for o in oggetti_testuali(app):
            if tipo_di(o) == "GVL" and (not tabella or o.get_name().lower() == tabella.lower()):
                fuori.append({"tabella": o.get_name(), "cartella": contenitore_di(o), "dichiarazione": testo_di(o, "dichiarazione")})
    return {"tabelle": fuori}


GRAVITA = {"error": "errore", "fatalerror": "errore", "warning": "avviso", "information": "info", "text": "info"}
RIEPILOGO = re.compile(r"(\d+)\s+error\w*\s*,\s*(\d+)\s+warning", re.I)


def op_compila(progetto, campi):
    solo_errori = campi.get("soloErrori", "0") == "1"
    app = applicazioni(progetto, campi.get("dispositivo", ""))[0]
    app.build()
    letti = system.get_message_objects()
    messaggi = []
    riepilogo = u""
    errori = avvisi = 0
    errori_riepilogo = None
    for m in letti:
        testo = u"" + m.text
        gravita = GRAVITA.get(str(m.severity).lower(), "info")
        r = RIEPILOGO.search(testo)
        if r:
            riepilogo = testo
            errori_riepilogo = int(r.group(1))
            continue
        if gravita == "errore":
            errori += 1
        elif gravita == "avviso":
            avvisi += 1
        if solo_errori and gravita != "errore":
            continue
        messaggi.append({"gravita": gravita, "oggetto": u"" + (m.object_name or u""), "testo": testo,
                         "testoPosizione": u"" + (m.position_text or u""), "prefisso": u"" + (m.prefix or u""),
                         "numero": m.number})
    dato = {"messaggi": messaggi[:200], "quantiInTutto": len(messaggi), "troncato": len(messaggi) > 200,
            "riepilogo": riepilogo, "errori": errori, "avvisi": avvisi}
    if errori_riepilogo is not None:
        dato["erroriDelRiepilogo"] = errori_riepilogo
    return dato


def op_esporta(progetto, campi):
    app = applicazioni(progetto, campi.get("dispositivo", ""))[0]
    if campi.get("tipo", "") == "NATIVO_APPLICAZIONE":
        destinazione = campi["exportFile"]
        app.export_native(destinazione, True)
        return {"file": destinazione, "byte": os.path.getsize(destinazione)}
    nome = campi["nome"]
    o = trova(app, nome)
    if o is None:
        raise Exception(u"Nessuna POU «%s» nell'applicazione." % nome)
    return {"blocco": o.get_name(), "tipo": tipo_di(o), "linguaggio": "ST" if getattr(o, "has_textual_implementation", False) else "",
            "dichiarazione": testo_di(o, "dichiarazione"), "implementazione": testo_di(o, "implementazione")}


def importa_visualizzazione(progetto, app, campi):
    nome = campi["nome"]
    for o in app.get_children(True):
        if o.get_name().lower() == nome.lower():
            raise Exception(u"Esiste gia' un oggetto «%s»: la visualizzazione si importa solo come nuova." % nome)
    with io.open(campi["importFile"], "w", encoding="utf-8") as f:
        f.write(u"" + campi["xml"])
    app.import_native(campi["importFile"])
    progetto.save()
    arrivata = [o for o in app.get_children(True) if o.get_name() == nome]
    return {"nome": nome, "guid": campi.get("guid", ""), "importata": len(arrivata) == 1, "salvato": True}


def op_importa(progetto, campi):
    app = applicazioni(progetto, campi.get("dispositivo", ""))[0]
    if campi.get("tipo", "") == "VISUALIZZAZIONE":
        return importa_visualizzazione(progetto, app, campi)
    nome = campi["nome"]
    dich = campi.get("dichiarazione", "")
    impl = campi.get("implementazione", "")
    o = trova(app, nome)
    sostituito = o is not None
    linguaggio_prima = u""
    if sostituito:
        linguaggio_prima = "ST" if getattr(o, "has_textual_implementation", False) else ""
        with io.open(campi["copiaPrecedente"], "w", encoding="utf-8") as f:
            f.write(testo_di(o, "dichiarazione") + u"\n" + testo_di(o, "implementazione"))
    else:
        o = app.create_pou(nome, campi.get("tipo", "PROGRAM"), campi.get("ritorno", ""))
    o.textual_declaration.replace(dich)
    o.textual_implementation.replace(impl)
    progetto.save()
    letto = trova(app, nome)
    verificato = letto is not None and testo_di(letto, "dichiarazione") == dich and testo_di(letto, "implementazione") == impl
    return {"blocco": nome, "tipo": tipo_di(letto) if letto is not None else "", "sostituito": sostituito,
            "linguaggioPrima": linguaggio_prima, "linguaggio": "ST", "verificato": verificato, "salvato": True,
            "percorso": contenitore_di(letto) + u"/" + nome if letto is not None else u""}


OPERAZIONI = {"apri": op_apri, "dispositivi": op_dispositivi, "unita": op_unita, "variabili": op_variabili,
              "compila": op_compila, "esporta": op_esporta, "importa": op_importa}


def principale():
    campi = leggi_richiesta()
    uscita = campi["uscita"]
    progetto = None
    try:
        operazione = campi["operazione"]
        if operazione not in OPERAZIONI:
            raise Exception(u"Operazione «%s» sconosciuta allo script." % operazione)
        progetto = projects.open(campi["percorso"])
        dato = OPERAZIONI[operazione](progetto, campi)
        scrivi_risposta(uscita, {"ok": True, "dato": dato})
    except Exception as e:
        scrivi_risposta(uscita, {"ok": False, "errore": u"" + str(e)})
    finally:
        if progetto is not None:
            progetto.close()


principale()

# -*- coding: utf-8 -*-
"""Il catalogo degli elementi di CODESYS Visualization che Zalvoro sa scrivere e lo scrittore
dell'XML nativo di una visualizzazione (un oggetto «Single» con il suo MetaObject)."""
import json
import os
import re
import uuid
import xml.etree.ElementTree as ET

TIPO_VISUALIZZAZIONE = "{6198ad31-4b98-445c-927f-3258a0e82fe3}"
NOME = re.compile(r"^[A-Za-z_][A-Za-z0-9_]{0,79}$")
VARIABILE = re.compile(r"^[A-Za-z_]\w*(\.[A-Za-z_]\w*)*$")
COLORE = re.compile(r"^#[0-9A-Fa-f]{6}$")


def catalogo():
    with open(os.path.join(os.path.dirname(__file__), "catalogo.json"), encoding="utf-8") as f:
        return json.load(f)


def _valore(tipo, nome, valore):
    if tipo == "INT":
        if not isinstance(valore, int) or isinstance(valore, bool) or valore < 0:
            raise ValueError("%s: intero non negativo richiesto" % nome)
    elif tipo == "VARIABLE":
        if not isinstance(valore, str) or not VARIABILE.match(valore):
            raise ValueError("%s: nome di variabile richiesto (es. GVL.Motore)" % nome)
    elif tipo == "COLOR":
        if not isinstance(valore, str) or not COLORE.match(valore):
            raise ValueError("%s: colore #RRGGBB richiesto" % nome)
    elif "|" in tipo:
        if valore not in tipo.split("|"):
            raise ValueError("%s: uno fra %s" % (nome, tipo))
    elif not isinstance(valore, str):
        raise ValueError("%s: testo richiesto" % nome)
    return str(valore)


def genera(spec):
    tipi = catalogo()
    nome = spec.get("name", "")
    if not NOME.match(nome):
        raise ValueError("name: nome di visualizzazione non valido")
    genitore = str(uuid.UUID(spec["parentGuid"]))
    vista = str(uuid.UUID(spec.get("parentViewGuid") or spec["parentGuid"]))
    guid = str(uuid.uuid4())
    radice = ET.Element("Single", Type=TIPO_VISUALIZZAZIONE, Method="IArchivable")
    meta = ET.SubElement(radice, "Single", Name="MetaObject")
    for chiave, valore in (("Name", nome), ("Guid", guid), ("ParentGuid", genitore)):
        ET.SubElement(meta, "Single", Name=chiave).text = valore
    ET.SubElement(radice, "Single", Name="ParentSVNodeGuid").text = vista
    percorso = ET.SubElement(radice, "Array", Name="Path")
    for p in spec.get("path", []):
        ET.SubElement(percorso, "Single").text = str(p)
    pagina = ET.SubElement(radice, "Single", Name="Visualization")
    for chiave in ("width", "height", "background"):
        if chiave in spec:
            ET.SubElement(pagina, "Single", Name=chiave).text = _valore("COLOR" if chiave == "background" else "INT", chiave, spec[chiave])
    elementi = ET.SubElement(pagina, "Array", Name="Elements")
    for i, e in enumerate(spec.get("elements", [])):
        tipo = e.get("type", "")
        if tipo not in tipi:
            raise ValueError("elements[%d]: tipo «%s» assente dal catalogo" % (i, tipo))
        parametri = e.get("params", {})
        mancanti = [p for p in tipi[tipo]["required"] if p not in parametri]
        if mancanti:
            raise ValueError("elements[%d] %s: mancano %s" % (i, tipo, ", ".join(mancanti)))
        elemento = ET.SubElement(elementi, "Single", Type=tipo, Name="%s_%d" % (tipo, i + 1))
        for p, v in parametri.items():
            if p not in tipi[tipo]["params"]:
                raise ValueError("elements[%d] %s: parametro «%s» sconosciuto" % (i, tipo, p))
            ET.SubElement(elemento, "Single", Name=p).text = _valore(tipi[tipo]["params"][p], p, v)
    xml = '<?xml version="1.0" encoding="utf-8"?>\n' + ET.tostring(radice, encoding="unicode")
    return {"xml": xml, "name": nome, "guid": guid, "elements": len(elementi)}

# -*- coding: utf-8 -*-
# Il generatore delle visualizzazioni CODESYS che Zalvoro lancia con Python 3 (-I -B).
# Legge da stdin {"mode":"catalog"} oppure {"mode":"generate","spec":{...}} e scrive su stdout
# {"ok":true,"result":...} oppure {"ok":false,"error":"..."}. Il catalogo e lo scrittore dell'XML
# stanno nel pacchetto cdsvisu, estratto da cds-visu.zip nella cartella vendor accanto.
import json
import os
import sys

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "vendor"))
import cdsvisu  # noqa: E402


def main():
    try:
        richiesta = json.loads(sys.stdin.read())
        modo = richiesta.get("mode")
        if modo == "catalog":
            risultato = {"types": cdsvisu.catalogo()}
        elif modo == "generate":
            risultato = cdsvisu.genera(richiesta["spec"])
        else:
            raise ValueError("mode sconosciuto: %r" % modo)
        sys.stdout.write(json.dumps({"ok": True, "result": risultato}))
        return 0
    except (ValueError, KeyError, TypeError) as e:
        sys.stdout.write(json.dumps({"ok": False, "error": "%s: %s" % (type(e).__name__, e)}))
        return 1


if __name__ == "__main__":
    sys.exit(main())

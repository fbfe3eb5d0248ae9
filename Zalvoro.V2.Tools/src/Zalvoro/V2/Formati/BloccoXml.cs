/*
 * Reads one exported PLC block from XML into a BloccoXml. Leggi parses with DTDs prohibited, no
 * resolver and a character cap. It then requires a Document root holding exactly one block, maps
 * the block class to a type keyword, and reads name, number and language from AttributeList.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Zalvoro.V2.Formati;

public sealed class BloccoXml
{
    public string Nome;
    public string Tipo;       // nome SCL/ST
    public string Classe;     // classe SimaticML (OB, FB, FC, InstanceDB, GlobalDB)
    public string Linguaggio;
    public int Numero;

    public static BloccoXml Leggi(string path)
    {
        try
        {
            // With Prohibit, any DTD throws instead of being parsed. The null resolver stops
            // external references from being loaded.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32 * 1024 * 1024 };
            using var reader = XmlReader.Create(path, settings);
            var doc = XDocument.Load(reader).Root;
            if (doc == null || doc.Name != "Document") throw new InvalidOperationException("Radice SimaticML non valida.");
            var blocks = doc.Elements().Where(x => x.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal)).ToArray();
            // ReferenceEquals skips the block itself, so any sibling other than Engineering or
            // DocumentInfo fails.
            if (blocks.Length != 1 || doc.Elements().Any(x => !ReferenceEquals(x, blocks[0]) && x.Name != "Engineering" && x.Name != "DocumentInfo"))
                throw new InvalidOperationException("L'XML deve contenere un solo blocco PLC e nessun altro oggetto da importare.");
            var blk = blocks[0];
            if (blk.Name.NamespaceName.Length != 0 || blk.Descendants().Any(x => x.Name.LocalName.StartsWith("SW.Blocks.") && x.Name.LocalName != "SW.Blocks.CompileUnit"))
                throw new InvalidOperationException("XML con altri blocchi annidati non ammesso.");

            // For SW.Blocks.FB, classe is FB and tipo is FUNCTION_BLOCK. Both DB classes map to
            // DATA_BLOCK.
            var classe = blk.Name.LocalName.Substring("SW.Blocks.".Length);
            var tipo = classe == "OB" ? "ORGANIZATION_BLOCK" : classe == "FB" ? "FUNCTION_BLOCK" : classe == "FC" ? "FUNCTION" :
                (classe == "InstanceDB" || classe == "GlobalDB") ? "DATA_BLOCK" : "";
            if (tipo.Length == 0) throw new InvalidOperationException("Tipo di blocco XML non supportato: " + classe);

            // Single throws InvalidOperationException on a missing or repeated element, and the
            // first catch rethrows that unwrapped.
            var attr = blk.Elements("AttributeList").Single();
            var nome = attr.Elements("Name").Single().Value;
            var lang = attr.Elements("ProgrammingLanguage").Single().Value;
            if (string.IsNullOrWhiteSpace(nome) || !int.TryParse(attr.Elements("Number").Single().Value, out var num) || num < 1)
                throw new InvalidOperationException("Nome o numero del blocco XML non valido.");
            // DB is accepted only for data blocks, and data blocks only with DB.
            if (!new[] { "SCL", "LAD", "FBD", "STL", "DB" }.Contains(lang) || (tipo == "DATA_BLOCK") != (lang == "DB"))
                throw new InvalidOperationException("Linguaggio XML non supportato: " + lang);
            return new BloccoXml { Nome = nome, Tipo = tipo, Classe = classe, Linguaggio = lang, Numero = num };
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex) { throw new InvalidOperationException("XML del blocco non valido: " + ex.Message, ex); }
    }
}

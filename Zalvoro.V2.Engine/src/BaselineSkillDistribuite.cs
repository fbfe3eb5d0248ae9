/*
 * Recognises a skill as a shipped baseline by comparing a SHA-256 fingerprint of its content with
 * a fixed table keyed by skill name. Riconosce looks up the name and, only if it is found,
 * computes the fingerprint with Impronta and compares the lowercase hex strings. Any change to a
 * fingerprinted field makes the skill unrecognised, including its version, description,
 * responsible, the order of list items or its body.
 */
using Zalvoro.V2.Core;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Le impronte delle skill distribuite dentro Zalvoro.
///
/// Una skill è riconosciuta come baseline quando il suo nome è tra quelli consegnati
/// e la sua impronta coincide con quella registrata qui.
/// </summary>
internal static class BaselineSkillDistribuite
{
    /// <summary>
    /// Maps each name to its expected fingerprint, matching names with ordinal, case-sensitive
    /// comparison; each value is 64 lowercase hex characters, the form Impronta produces.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Impronte = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["analisi-commessa"] = "3e7561b3e5d49b3cd354edcea94a5503a05023f28435b99e9545065d12ed1fda",
        ["engineering-tia"] = "02a3db3381084094b33f7dafa996e2cfcc7e4669e31047706b762a0652a19be9",
        ["blocchi-plc"] = "dfa0b0d1621e9614c72cb5ea71a8356d187200ce40ba714050d4ba62f9e39ad6",
        ["diagnosi"] = "e6cddb52bfabc50d1c5b709de7866d81925f69d358de0663127154d14e5c779e",
        ["engineering-scada"] = "c9155a67fb09e30e36f2c4ec0144395575c89653886a00123e5e4153a4813ef3",
        ["verifica-coordinata"] = "2ae03576c393707f6c47647f458385ff5ee1c057bdcb1397b84df6b7540b820e",
        ["collaudo-documentale"] = "c9202c876a22bb74d8e78686e5c1169175f0c923e46492cb122033f5b828e985",
        ["memoria-e-ripresa"] = "d5fb1de9806e88def047beb0425b66ee9c4d448e99a30dc3ce1af25864d35d7b",
        ["tia-integrazione-ciclo"] = "d280a42fa40e8c00bf02b6b597300df058c125efe7af873d9cd59e7e7f5afb26",
        ["tia-metodo-operativo"] = "65fcfec3acb4e1199bdfcae342a6742496c8fde187cc133dcc205b2b38406e53",
        ["tia-sessione-recupero"] = "8149ed9baf0d3f1b377f75caf029b0e63eb76cc32fdb70c30f10a5e9554c341d",
        ["tia-inventario-mapping"] = "21b41f8d2707fc5376b3a30fdbee873c6e95ea2038bda60c4d9500c59b556755",
        ["tia-import-verifica"] = "1f2a24442bd522db2f86f4f7e8046ee1eb9ceb831b46cdf53dcc731ecdc91e82",
        ["tia-parametri-interfacce"] = "8558dd9d2401aaade1a63d4e2cbbae0e68b97c79deee2297458dc66ad6657204",
        ["tia-diagnosi-sequenze"] = "c14f940e53596c798643600610954d546c3adf34e773ff931054ddda012801b4",
        ["tia-risorse-consegna"] = "298d70ace3d6d53d5f5c0090cb19db909cde788ac8bfd45aabd7249ecc6af77c",
        ["tia-safety-limiti"] = "02dcd3aa95851c7989169e92e40386ec1d2b2f275bb601f127f884821093db7d",
        ["tia-prove-regressione"] = "dfc857689491d13e1b467be114ec8f360c222174150185b0cf19dc986dcd84ce",
        ["tia-banco-engineering"] = "16afd48685a6128eb6306ae1f2262f7d7b8faa204873c761daeb4e6e80bb40f1",
        ["engineering-multimarca"] = "e316c899c9e0d4c943c3a83bb8ad894daf78f8be5a72ea4281cf2a36be1d0328",
        ["plc-progettazione-s7"] = "a8d98a052f9f12b4af09df5e4e56f210517f5daa7e84fe416c3fc8c0b400e693",
        ["tia-openness-v20"] = "839656b8184dcae62f49b54795afba445f3594ebcbb7bdfed1048b366710f764",
        ["revamping-s7-300-1500"] = "2087c39e2e2a562f02ef41d24591b2461344c7edd624152593defd533e3bbdfd",
    };

    /// <summary>
    /// Short-circuits: an unknown name returns false without hashing, and the string comparison is
    /// exact, so stored values must stay lowercase.
    /// </summary>
    public static bool Riconosce(Skill skill) =>
        Impronte.TryGetValue(skill.Nome, out string? attesa) && Impronta(skill) == attesa;

    // i campi dell'intestazione e il corpo, con ogni a capo ridotto a "\n" perché
    // l'impronta non dipenda da come il testo è stato salvato.
    private static string Impronta(Skill s)
    {
        // Labels and list counts delimit the sections, so items cannot move between lists
        // unnoticed: ["a"] in tools with [] in limits hashes differently from [] with ["a"]. Field
        // order is part of the fingerprint.
        IEnumerable<string> pezzi = [s.Nome, s.Versione, s.Descrizione, s.Responsabile,
            "strumenti", s.StrumentiRichiesti.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), .. s.StrumentiRichiesti,
            "limiti", s.Limiti.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), .. s.Limiti, "corpo", s.Corpo];
        using MemoryStream flusso = new();
        // leaveOpen keeps the stream usable after the writer is disposed, which flushes buffered
        // bytes before ToArray reads them.
        using (BinaryWriter w = new(flusso, Encoding.UTF8, leaveOpen: true))
            foreach (string p in pezzi) w.Write(p.ReplaceLineEndings("\n"));
        // Lowercase hex matches the format of the table's values.
        return Convert.ToHexStringLower(SHA256.HashData(flusso.ToArray()));
    }
}

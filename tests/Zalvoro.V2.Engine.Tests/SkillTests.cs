/*
 * Checks that the built-in skill catalogue installs into an empty archive, and that a second
 * install adds nothing.
 */
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Engine.Tests;

public class SkillTests
{
    [Fact]
    public void IlCatalogoInstallaAncheLeSkillIncorporate()
    {
        var radice = Path.Combine(Path.GetTempPath(), "zalvoro-skill-" + Guid.NewGuid().ToString("N"));
        try
        {
            var archivio = new ArchivioSkill(radice);
            // An empty archive receives every predefined skill. Each listed skill opens with a
            // body starting with "#", and the last call returns 0 because none is missing.
            Assert.Equal(CatalogoSkill.Predefinite.Count, CatalogoSkill.InstallaLeMancanti(archivio));
            foreach (var nome in new[] { "plc-progettazione-s7", "tia-openness-v20", "revamping-s7-300-1500",
                         "verifica-e-correzione", "apprendimento-verificato", "valutazione-agente" })
            {
                var s = archivio.Apri(nome);
                Assert.NotNull(s);
                Assert.StartsWith("#", s!.Corpo);
            }
            Assert.Equal(0, CatalogoSkill.InstallaLeMancanti(archivio));
        }
        finally { if (Directory.Exists(radice)) Directory.Delete(radice, true); }
    }
}

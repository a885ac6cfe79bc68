/*
 * Checks that DatabaseLoaderService.LoadAsync tells three cases apart in one temporary folder: no
 * catalogue file, a truncated one, and one written by INCELL_DB.Save. Each step builds on the same
 * folder, so the order matters. The missing case must run before any file exists, and the valid
 * save overwrites the broken file.
 */
using FIVE.VelveRia;
using FiveAvalonia.Services;

namespace FIVE.Tests.Services;

public class DatabaseLoaderTests
{
    [Fact]
    public async Task LoadAsync_TellsAMissingCatalogueFromAnUnreadableOne()
    {
        var root = Directory.CreateTempSubdirectory("five-db-");
        try
        {
            var service = new DatabaseLoaderService();
            var missing = await service.LoadAsync(root.FullName);
            Assert.Null(missing.Database);
            Assert.Contains("Run Refresh", missing.Error);

            // A broken file is reported with its read error; the snapshot checks rely on Load itself throwing.
            string path = Path.Combine(root.FullName, INCELL_DB.DefaultDBXMLName);
            File.WriteAllText(path, "<INCELL_DB><Folders>");
            var broken = await service.LoadAsync(root.FullName);
            Assert.Null(broken.Database);
            Assert.StartsWith("Could not read", broken.Error);
            Assert.Throws<InvalidOperationException>(() => INCELL_DB.Load(path));

            new INCELL_DB { BasePath = root.FullName }.Save(path);
            var loaded = await service.LoadAsync(root.FullName);
            Assert.Null(loaded.Error);
            // BasePath is compared after GetFullPath and with trailing separators trimmed, so a
            // loader that normalises the path or adds a separator still passes.
            Assert.Equal(Path.GetFullPath(root.FullName).TrimEnd(Path.DirectorySeparatorChar), loaded.Database!.BasePath.TrimEnd(Path.DirectorySeparatorChar));
        }
        finally { root.Delete(true); }
    }
}

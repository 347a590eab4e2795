using System.Text;
using Gideon;
using SoulsFormats;
using Xunit;

namespace Gideon.Tests;

/// <summary>
/// The refresh (job 2) and the install (job 3) run through Deployment, AssetUnpacker and
/// TexturePacker as Program.Main and UserInput.UserMode join them, on the stand-in Game folder.
/// </summary>
public class JobTests : IDisposable
{
    private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Climbs from the test output folder to the repository's stubs/game, which holds the vanilla
    /// menu\hi archives that CreateAssets copies.
    /// </summary>
    private static readonly string GamePath = Path.GetFullPath(Path.Combine(BaseDirectory, "../../../../stubs/game"));
    /// <summary>
    /// Packed layout entries are named with this prefix followed by the file name, so BND4 lookups
    /// match on prefix plus name.
    /// </summary>
    private const string LayoutPrefix = "N:\\GR\\data\\Menu\\ScaleForm\\SBLayout\\01_Common\\Hi\\";

    /// <summary>
    /// A fresh GUID folder per instance keeps tests from sharing files, and Dispose removes it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "gideon-" + Guid.NewGuid().ToString("N"));
    private readonly string modPath;
    private readonly string projectPath;

    public JobTests()
    {
        modPath = Path.Combine(root, "mod");
        projectPath = Path.Combine(modPath, "menu", "deploy", "projects", "Test");
        // The project folder exists before any job runs, since File.WriteAllLines of project.ini
        // fails on a missing folder.
        Directory.CreateDirectory(projectPath);
        // As a deployed Gideon.ini names the Game folder, and as EmbedInMod puts SB_KG.layout
        // beside the deployed exe.
        File.WriteAllText(Path.Combine(BaseDirectory, "Gideon.ini"), GamePath);
        File.Copy(Path.Combine(BaseDirectory, "Assets", "SB_KG.layout"), Path.Combine(BaseDirectory, "SB_KG.layout"), true);
    }

    public void Dispose()
    {
        // Only the temporary root is removed; Gideon.ini and SB_KG.layout stay in the output
        // folder until the next constructor rewrites them.
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Each part gets root\raw\part, filled with text files whose contents stand in for image data;
    /// the returned path goes to UpdateDeployment as an already chosen folder.
    /// </summary>
    private string Raw(string part, params (string Name, string Text)[] files)
    {
        var folder = Path.Combine(root, "raw", part);
        Directory.CreateDirectory(folder);
        foreach (var (name, text) in files)
        {
            File.WriteAllText(Path.Combine(folder, name), text);
        }

        return folder;
    }

    // A DDS that replaces a vanilla entry, a new one and a byte-identical copy of it; two layouts.
    private UserInput.Message Refresh()
    {
        // With all three paths non-null, the ??= skips PickFolder and no dialog opens. The solo
        // and common sets each hold one vanilla name and a new name with two byte-identical files.
        return Deployment.UpdateDeployment(modPath, "Test", "Test Mod", true, true, true,
            Raw("solo", ("MENU_Loading_00001.dds", "solo replaced"), ("MENU_Loading_00099.dds", "solo new"), ("MENU_Loading_00100.dds", "solo new")),
            Raw("common", ("SB_Icon_00.dds", "common replaced"), ("SB_Icon_09.dds", "common new"), ("SB_Icon_10.dds", "common new")),
            Raw("layout", ("SB_Icon_00.layout", "layout replaced"), ("SB_Icon_09.layout", "layout new")));
    }

    private static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

    private static string Texture(byte[] tpfBytes, string path)
    {
        // TPF.Read only reads from a path, so the entry's bytes go to a scratch file first; Single
        // also asserts that the entry holds exactly one texture.
        File.WriteAllBytes(path, tpfBytes);
        return Text(TPF.Read(path).Textures.Single().Bytes);
    }

    [Fact]
    public void RefreshPacksEachDistinctTextureMapsDuplicatesAndWritesProjectIni()
    {
        var result = Refresh();

        Assert.Equal(0, result.Code);
        foreach (var (part, replaced, pair) in new[] { ("solo", "MENU_Loading_00001", new[] { "MENU_Loading_00099", "MENU_Loading_00100" }), ("common", "SB_Icon_00", new[] { "SB_Icon_09", "SB_Icon_10" }) })
        {
            // Which of an identical pair is packed follows the directory's order.
            var packed = Path.Combine(projectPath, part);
            // The single identical pair gives one mappings.ini line, with its two names joined by
            // '|'.
            var mapping = File.ReadAllLines(Path.Combine(packed, "mappings.ini")).Single().Split('|');
            Assert.Equal(pair, mapping.OrderBy(name => name, StringComparer.Ordinal));
            // Ordinal sorting puts uppercase 'M' and 'S' before lowercase 'm', for example
            // MENU_Loading_00001.tpf.dcx, MENU_Loading_00100.tpf.dcx, mappings.ini; only the
            // mapping's second name gets its own archive.
            Assert.Equal(new[] { replaced + ".tpf.dcx", mapping[1] + ".tpf.dcx", "mappings.ini" }, Directory.GetFiles(packed).Select(Path.GetFileName).OrderBy(file => file, StringComparer.Ordinal));
            var tpf = TPF.Read(Path.Combine(packed, mapping[1] + ".tpf.dcx"));
            Assert.Equal(DCX.Type.DCX_KRAK, tpf.Compression);
            Assert.Equal(part + " new", Text(tpf.Textures.Single().Bytes));
        }

        Assert.Equal(new[] { "SB_Icon_00.layout", "SB_Icon_09.layout" }, Directory.GetFiles(Path.Combine(projectPath, "layout")).Select(Path.GetFileName).OrderBy(file => file));
        // The display name comes first, then the deployed parts in Parts order.
        Assert.Equal(new[] { "Test Mod", "solo", "common", "layout" }, File.ReadAllLines(Path.Combine(projectPath, "project.ini")));
    }

    [Fact]
    public void RefreshRefusesARawFolderThatDoesNotExist()
    {
        // Only common is deployed, and its folder does not exist.
        var result = Deployment.UpdateDeployment(modPath, "Test", "Test Mod", false, true, false, null, Path.Combine(root, "nowhere"), null);

        Assert.Equal(1, result.Code);
        // Every folder is checked before any packing or writing, so the early return leaves no
        // project.ini.
        Assert.False(File.Exists(Path.Combine(projectPath, "project.ini")));
    }

    [Fact]
    public void InstallMergesTheProjectIntoTheVanillaArchives()
    {
        Assert.Equal(0, Refresh().Code);

        Assert.Equal(0, AssetUnpacker.CreateAssets(modPath, true, true, true).Code);
        Assert.Equal(0, TexturePacker.PackSolo(modPath, "Test").Code);
        Assert.Equal(0, TexturePacker.PackCommon(modPath, "Test").Code);
        Assert.Equal(0, TexturePacker.PackLayout(modPath, "Test").Code);
        Assert.Equal(0, TexturePacker.PackPS4IconLayout(modPath).Code);

        var hi = Path.Combine(modPath, "menu", "hi");
        var solo = BXF4.Read(Path.Combine(hi, "00_Solo.tpfbhd"), Path.Combine(hi, "00_Solo.tpfbdt")).Files;
        var scratch = Path.Combine(root, "entry.tpf.dcx");
        // Solo entries are named 00_Solo\ plus the texture name and .tpf.dcx, and each holds a
        // compressed TPF.
        string Solo(string name) => Texture(solo.Single(file => file.Name == "00_Solo\\" + name + ".tpf.dcx").Bytes, scratch);
        Assert.Equal("solo replaced", Solo("MENU_Loading_00001"));
        Assert.Equal("solo new", Solo("MENU_Loading_00099"));
        Assert.Equal("solo new", Solo("MENU_Loading_00100"));
        // An entry that the project did not touch keeps its vanilla DDS data.
        Assert.StartsWith("DDS ", Solo("MENU_Loading_00002"));
        // New entries must get IDs that clash with no other entry.
        Assert.Equal(solo.Count, solo.Select(file => file.ID).Distinct().Count());

        var common = TPF.Read(Path.Combine(hi, "01_common.tpf.dcx")).Textures;
        Assert.Equal("common replaced", Text(common.Single(texture => texture.Name == "SB_Icon_00").Bytes));
        Assert.Equal("common new", Text(common.Single(texture => texture.Name == "SB_Icon_09").Bytes));
        Assert.Equal("common new", Text(common.Single(texture => texture.Name == "SB_Icon_10").Bytes));
        Assert.Equal(5, common.Count);

        var layout = BND4.Read(Path.Combine(hi, "01_common.sblytbnd.dcx"));
        Assert.Equal("layout replaced", Text(layout.Files.Single(file => file.Name == LayoutPrefix + "SB_Icon_00.layout").Bytes));
        Assert.Equal("layout new", Text(layout.Files.Single(file => file.Name == LayoutPrefix + "SB_Icon_09.layout").Bytes));
        // The SB_KG.layout entry must match the Assets copy that the constructor placed beside the
        // executable.
        Assert.Equal(File.ReadAllText(Path.Combine(BaseDirectory, "Assets", "SB_KG.layout")), Text(layout.Files.Single(file => file.Name == LayoutPrefix + "SB_KG.layout").Bytes));
    }

    [Fact]
    public void MissingArchivesAnswerCodeOne()
    {
        var game = Path.Combine(root, "game");
        Directory.CreateDirectory(Path.Combine(game, "menu", "hi"));
        // Only the header half of the solo pair is copied, so 00_Solo.tpfbdt is missing.
        File.Copy(Path.Combine(GamePath, "menu", "hi", "00_Solo.tpfbhd"), Path.Combine(game, "menu", "hi", "00_Solo.tpfbhd"));
        // The constructor rewrites Gideon.ini for each test, so this redirect does not leak into
        // other tests.
        File.WriteAllText(Path.Combine(BaseDirectory, "Gideon.ini"), game);

        // CreateAssets checks every file before copying, so nothing reaches the mod's menu\hi and
        // each pack job below finds no archive.
        Assert.Equal(1, AssetUnpacker.CreateAssets(modPath, true, false, false).Code);
        Assert.Equal(1, TexturePacker.PackSolo(modPath, "Test").Code);
        Assert.Equal(1, TexturePacker.PackCommon(modPath, "Test").Code);
        Assert.Equal(1, TexturePacker.PackLayout(modPath, "Test").Code);
        Assert.Equal(1, TexturePacker.PackPS4IconLayout(modPath).Code);
    }
}

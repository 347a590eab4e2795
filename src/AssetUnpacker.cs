using System.Runtime.InteropServices;

namespace Gideon;

/// <summary>
/// Takes the vanilla menu archives from the ELDEN RING Game folder and loads the game's Oodle
/// library, which SoulsFormats needs for DCX_KRAK data.
/// </summary>
public static class AssetUnpacker
{
    private static string? gamePath;

    [DllImport("kernel32", SetLastError = true)]
    private static extern nint LoadLibrary(string lpFileName);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool FreeLibrary(nint hModule);

    /// <summary>
    /// The Game folder is the first line of Gideon.ini beside the executable. Otherwise it is asked
    /// once per run and written into that Gideon.ini, but only where the file already exists: beside
    /// an exe outside a mod it would make Program.Main take the folder for a deployed copy.
    /// </summary>
    private static string? GetGamePath()
    {
        var iniPath = AppDomain.CurrentDomain.BaseDirectory + "\\Gideon.ini";
        var iniLine = File.Exists(iniPath) ? File.ReadLines(iniPath).FirstOrDefault() : null;

        if (Directory.Exists(iniLine))
        {
            return iniLine;
        }

        if (gamePath == null)
        {
            UserInput.Print("Please select your ELDEN RING [Game Folder] (the one holding eldenring.exe) in the following dialog.");
            gamePath = UserInput.PickFolder("Select the ELDEN RING Game folder...");

            if (gamePath != null && File.Exists(iniPath))
            {
                File.WriteAllText(iniPath, gamePath);
            }
        }

        return gamePath;
    }

    /// <summary>
    /// Copies the vanilla archives of the chosen parts into the mod's menu\hi, replacing older
    /// copies, so that each run merges the project into the game's own files.
    /// </summary>
    public static UserInput.Message CreateAssets(string modPath, bool solo, bool common, bool layout)
    {
        var game = GetGamePath();

        if (game == null)
        {
            return new UserInput.Message
            {
                Code = 1,
                Text = "No ELDEN RING Game folder was chosen."
            };
        }

        var files = new List<string>();

        if (solo)
        {
            files.AddRange(new[] { "00_Solo.tpfbhd", "00_Solo.tpfbdt" });
        }

        if (common)
        {
            files.Add("01_common.tpf.dcx");
        }

        if (layout)
        {
            files.Add("01_common.sblytbnd.dcx");
        }

        var missing = files.FirstOrDefault(file => !File.Exists($"{game}\\menu\\hi\\{file}"));

        if (missing != null)
        {
            return new UserInput.Message
            {
                Code = 1,
                Text = $"Could not find menu\\hi\\{missing} in the ELDEN RING Game folder {game}."
            };
        }

        Directory.CreateDirectory(modPath + "\\menu\\hi");

        foreach (var file in files)
        {
            File.Copy($"{game}\\menu\\hi\\{file}", $"{modPath}\\menu\\hi\\{file}", true);
        }

        return new UserInput.Message
        {
            Text = $"Unpacked {files.Count} vanilla files: {string.Join(", ", files)}."
        };
    }

    /// <summary>
    /// Loads the game's Oodle library; the handle is null when it could not be loaded.
    /// </summary>
    public static void GrabOodle(out nint? handle)
    {
        var game = GetGamePath();
        nint loaded = game == null ? 0 : LoadLibrary(game + "\\oo2core_6_win64.dll");

        handle = loaded == 0 ? null : loaded;
    }

    public static void KillOodle(nint? handle)
    {
        if (handle != null)
        {
            FreeLibrary(handle.Value);
        }
    }
}

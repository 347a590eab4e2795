namespace Gideon;

/// <summary>
/// Packs a project's raw files into its folder under menu\deploy\projects and writes its
/// project.ini.
/// </summary>
public static class Deployment
{
    // The project.ini keyword, the folder name in the project and the name shown to the modder.
    private static readonly string[] Parts = { "solo", "common", "layout" };
    private static readonly string[] Labels = { "00_Solo DDS textures", "01_common DDS textures", "01_common Layout files" };

    /// <summary>
    /// Asks which parts the new project deploys, then packs them as a refresh does.
    /// </summary>
    public static UserInput.Message UpdateDeployment(string modPath, string projectName, string properName)
    {
        var deploys = Labels.Select(label =>
        {
            UserInput.Print($"Will your project deploy {label}?");
            return UserInput.MakeChoice() == "y";
        }).ToArray();

        return UpdateDeployment(modPath, projectName, properName, deploys[0], deploys[1], deploys[2], null, null, null);
    }

    /// <summary>
    /// Packs each deployed part from its raw folder, given or asked for, and lists the parts in
    /// project.ini after the display name.
    /// </summary>
    public static UserInput.Message UpdateDeployment(string modPath, string projectName, string properName,
        bool solo, bool common, bool layout, string? soloVal, string? commonVal, string? layoutVal)
    {
        var projectPath = modPath + $"\\menu\\deploy\\projects\\{projectName}";
        bool[] deploys = { solo, common, layout };
        string?[] rawPaths = { soloVal, commonVal, layoutVal };

        for (int i = 0; i < Parts.Length; i++)
        {
            if (deploys[i])
            {
                rawPaths[i] ??= UserInput.PickFolder($"Select the folder of your {Labels[i]}...");

                if (!Directory.Exists(rawPaths[i]))
                {
                    return new UserInput.Message
                    {
                        Code = 1,
                        Text = $"The folder of the {Labels[i]} was not chosen or does not exist: {rawPaths[i]}"
                    };
                }
            }
        }

        var messages = new List<UserInput.Message>();

        for (int i = 0; i < Parts.Length; i++)
        {
            if (deploys[i])
            {
                var targetPath = $"{projectPath}\\{Parts[i]}";
                messages.Add(Parts[i] == "layout"
                    ? TexturePacker.PackLayoutsForDeployment(modPath, targetPath, rawPaths[i]!)
                    : TexturePacker.PackTexturesForDeployment(modPath, targetPath, rawPaths[i]!));
            }
        }

        File.WriteAllLines($"{projectPath}\\project.ini", new[] { properName }.Concat(Parts.Where((part, i) => deploys[i])));

        return new UserInput.Message
        {
            Text = string.Join(Environment.NewLine, messages)
        };
    }
}

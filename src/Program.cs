/*
 * Chooses one of three start-up paths from the folder layout and the command-line flags. When the
 * mod root two folders up and a Gideon.ini beside the executable both exist, --user with --project
 * sets up a deployed project for a player through UserInput.UserMode. Without --user it runs the
 * developer update: it asks for a project name on the console if none was passed, then calls
 * Deployment.UpdateDeployment. Both of these paths read menu\deploy\projects\<name>\project.ini,
 * whose lines name the enabled parts. In every other case it prints the logo and calls
 * UserInput.EmbedInMod.
 */
using System.Windows.Forms;

namespace Gideon;

internal class Program
{
    /// <summary>
    /// Puts the main thread in a single-threaded COM apartment, which Windows Forms components
    /// require.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // These are the only setting words project.ini may list; any other first line is read as
        // the project's display name.
        string[] selections = { "solo", "common", "layout" };

        // GetFullPath resolves the two parent steps, so an executable in <mod>\menu\deploy gives
        // the mod root that every project path below is built from.
        var modPath = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "\\..\\..");
        var iniPath = AppDomain.CurrentDomain.BaseDirectory + "\\Gideon.ini";

        // Both must exist for either project mode; otherwise control falls through to the
        // embedding step at the end.
        if (Directory.Exists(modPath) && File.Exists(iniPath))
        {
            List<string> argList = args.ToList();

            var iniText = File.ReadAllLines(iniPath);

            string? project = null;
            string? detectedProject = null;
            
            if (args.Contains("--project")) {
                // The value is taken as the next argument; a trailing "--project" with nothing
                // after it gives none, which the checks below refuse.
                project = argList.ElementAtOrDefault(argList.IndexOf("--project") + 1);
            }

            // Player mode: the project must name an existing ASCII folder. With no --project,
            // project?.All(...) is null, !null is null, and null != false is true, so the run is
            // refused. For "MyMod" the test gives false, and the folder check decides.
            if (args.Contains("--user"))
            {
                // These are absolutely not proper tests, but should be more than enough to exit incorrect arguments
                if(!project?.All(char.IsAscii) != false || !Directory.Exists($"{modPath}\\menu\\deploy\\projects\\{project}") || string.IsNullOrWhiteSpace(project))
                {
                    UserInput.PrintLogo(null, null);
                    UserInput.Print($"Gideon was not supplied with a correct project name to start as a deployed instance.\r\nIf you are a user who used a shortcut as advised by a modder, please report it to them so they may report it to jdoe.\r\nIf you are a modder, you likely entered the wrong arguments for Gideon. Please consult the README.", true);
                    Thread.Sleep(1000);

                    return;
                }
                
                // Starts as the folder name and is replaced when project.ini begins with a display
                // name.
                detectedProject = project;
                
                var projectPath = modPath + $"\\menu\\deploy\\projects\\{project}";

                if(!File.Exists($"{projectPath}\\project.ini"))
                {
                    UserInput.PrintLogo(null, null);
                    UserInput.Print($"Gideon could not find the project settings for the supplied project name.\r\nIf you are a user who used a shortcut as advised by a modder, please report it to the mod creator.", true);
                    Thread.Sleep(1000);

                    return;
                }

                string[] projectText = File.ReadAllLines($"{projectPath}\\project.ini");
                
                // Example: a project.ini of "My Mod", "solo", "layout" gives the display name "My
                // Mod" and leaves ["solo", "layout"] as settings. A file starting with "solo"
                // keeps every line as a setting.
                if(!selections.Contains(projectText[0]))
                {
                    detectedProject = projectText[0];
                    projectText = projectText.Skip(1).ToArray();
                }
                
                UserInput.PrintLogo(detectedProject, "Now setting up...");
                // Receives the folder name, which is used for paths, the display name and the
                // remaining settings lines.
                UserInput.UserMode(modPath, project, detectedProject, projectText);
                Thread.Sleep(2000);

                return;
            }

            // Developer mode: without --project the user is prompted until a name passes the same
            // ASCII and folder checks used for player mode.
            if (string.IsNullOrWhiteSpace(project))
            {
                UserInput.PrintLogo("Now updating...", null);
                UserInput.Print($"If you are not the developer of this mod, you should not be running this program directly.{Environment.NewLine}Run the shortcut in the base folder of the mod to create your texture files.{Environment.NewLine}{Environment.NewLine}If you are a user on Linux, run: menu\\deploy\\Gideon.exe --user --project \"PROJECT NAME HERE\"{Environment.NewLine}where \"PROJECT NAME HERE\" is the name of the folder in menu\\deploy\\projects.{Environment.NewLine}", false);
                Thread.Sleep(2000);

                UserInput.Print($"You have launched Gideon without providing a project name.{Environment.NewLine}Please enter a valid name for a currently installed project to update it.{Environment.NewLine}", false);

                while (string.IsNullOrWhiteSpace(project))
                {
                    string rawInput = UserInput.InputPrompt("Project name");

                    if (!string.IsNullOrWhiteSpace(rawInput) && rawInput.All(char.IsAscii) &&
                        Directory.Exists($"{modPath}\\menu\\deploy\\projects\\{rawInput}"))
                    {
                        project = rawInput;
                        break;
                    }
                    else
                    {
                        UserInput.Print("Please provide a plain, existing ASCII name (no special characters).", false);
                    }
                }
            }
            else
            {
                UserInput.PrintLogo(project, "Now updating...");
                UserInput.Print($"If you are not the developer of this mod, you should not be running this program directly.{Environment.NewLine}Run the shortcut in the base folder of the mod to create your texture files.{Environment.NewLine}{Environment.NewLine}If you are a user on Linux, run: menu\\deploy\\Gideon.exe --user --project {project}{Environment.NewLine}", false);
                Thread.Sleep(2000);
            }

            // Reset to the folder name so that a display name in project.ini can override it the
            // same way as in player mode.
            detectedProject = project;
            
            var projectFolder = modPath + $"\\menu\\deploy\\projects\\{project}";

            if(!File.Exists($"{projectFolder}\\project.ini"))
            {
                UserInput.PrintLogo(null, null);
                UserInput.Print($"Gideon could not find the project settings for the supplied project name.{Environment.NewLine}You may have entered the wrong arguments, or there is a technical issue. Please consult the README or open an issue.", true);
                Thread.Sleep(1000);

                return;
            }

            string[] projectSettings = File.ReadAllLines($"{projectFolder}\\project.ini");
                
            if(!selections.Contains(projectSettings[0]))
            {
                detectedProject = projectSettings[0];
                projectSettings = projectSettings.Skip(1).ToArray();
            }

            // Each part is enabled only by its own line in project.ini. A matching --solo,
            // --common or --layout value is read only for enabled parts. It stays null otherwise,
            // and also when the flag is the last argument.
            bool solo = projectSettings.Contains("solo");
            string? soloVal = null;
            
            if (solo && args.Contains("--solo")) {
                soloVal = argList.ElementAtOrDefault(argList.IndexOf("--solo") + 1);
            }

            bool common = projectSettings.Contains("common");
            string? commonVal = null;
            
            if (common && args.Contains("--common")) {
                commonVal = argList.ElementAtOrDefault(argList.IndexOf("--common") + 1);
            }
            
            bool layout = projectSettings.Contains("layout");
            string? layoutVal = null;
            
            if (layout && args.Contains("--layout")) {
                layoutVal = argList.ElementAtOrDefault(argList.IndexOf("--layout") + 1);
            }

            // The result of UpdateDeployment is shown through its ToString.
            UserInput.Print(Deployment.UpdateDeployment(modPath, project, detectedProject, solo, common, layout, soloVal, commonVal, layoutVal).ToString());
            
            UserInput.Print($"{Environment.NewLine}Finished project file update.{Environment.NewLine}", true);
            Thread.Sleep(1000);
            
            return;
        }
            
        // Reached when the mod root or Gideon.ini is missing.
        UserInput.PrintLogo(null, null);
        UserInput.EmbedInMod();
        Thread.Sleep(1000);
    }

}

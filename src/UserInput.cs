/*
 * Console and dialog helpers that drive two flows: a modder setup that copies this program's files
 * into a chosen mod folder, writes a launch shortcut and hands off to Deployment.UpdateDeployment,
 * and an end-user run that unpacks game assets and then packs each enabled archive. The prompts
 * share one pattern: they record Console.CursorTop, read input, then blank that row and put the
 * cursor back, so the next output overwrites the prompt. Steps report back through Message
 * objects. A Code of zero means success, and any nonzero code ends the flow at that step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IWshRuntimeLibrary;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Gideon;

public static class UserInput
{
    /// <summary>
    /// Prints the banner line by line with pauses, then an optional header, the credits and the
    /// support lines, and blocks the calling thread for the whole sequence.
    /// </summary>
    public static void PrintLogo(string modName = null, string tagline = null) {
        string logo = @"===========================================
   _____ _____ _____  ______ ____  _   _ 
  / ____|_   _|  __ \|  ____/ __ \| \ | |
 | |  __  | | | |  | | |__ | |  | |  \| |
 | | |_ | | | | |  | |  __|| |  | | . ` |
 | |__| |_| |_| |__| | |___| |__| | |\  |
  \_____|_____|_____/|______\____/|_| \_|
===========================================";
        string credits = $@"  ELDEN RING UI Texture Deployer {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}
by Sam Ortega, based on code by Lee Brandt and Kim Varga
===========================================
 Issues: https://issues.example/deployer
===========================================";
        string support = @"   Support me: https://support.example/deployer
===========================================";
        // Each block has its own pause per line: 65, 150, 350 and 600 ms, plus 1400 ms at the end.
        // For example, the 8 logo lines take 8 × 65 = 520 ms.
        PrintWithDelay(logo.Split("\n"), 65);
        List<string> header = new();
        // The tagline is printed only when a mod name is also given, and it goes above the mod
        // name.
        if (modName != null && tagline != null) {
            // Centres each line in the 43-column banner by left padding only. For example, a
            // tagline of 11 characters gets (43 - 11) / 2 = 16 spaces. Text longer than 43
            // characters gets no padding.
            int padding = Math.Max(0, (43 - tagline.Length)/2);
            var line = new string(' ', padding) + tagline;
            header.Add(line);
        }

        if (modName != null) {
            int padding = Math.Max(0, (43 - modName.Length)/2);
            var line = new string(' ', padding) + modName;
            header.Add(line);
        }

        // The closing rule is added only when the header has at least one line, so nothing extra
        // prints when both arguments are null.
        if (header.Count > 0) {
            header.Add(@"===========================================");
            PrintWithDelay(header, 150);
        }
        PrintWithDelay(credits.Split("\n"), 350);
        PrintWithDelay(support.Split("\n"), 600);
        Thread.Sleep(1400);
    }
    
    /// <summary>
    /// Blocks for the number of lines × delayMsPerLine. An empty sequence returns at once.
    /// </summary>
    public static void PrintWithDelay(IEnumerable<string> messages, int delayMsPerLine) {
        foreach (var message in messages) {
            Console.WriteLine(message);
            Thread.Sleep(delayMsPerLine);
        }
    }

    /// <summary>
    /// With waitForInput, top is the row below the message. The wait line is written there, and
    /// after any key that single row is blanked, so later output starts where the wait line was.
    /// </summary>
    public static void Print(string message, bool waitForInput = false) {
        Console.WriteLine(message);
        if (!waitForInput) {
            return;
        }

        int top = Console.CursorTop;

        Console.WriteLine("Press any key to continue...");
        Console.ReadKey();
        Console.SetCursorPosition(0, top);
        Console.Write(new string(' ', Console.WindowWidth));
        Console.SetCursorPosition(0, top);
    }

    /// <summary>
    /// Returns Console.ReadLine's result as is, which is null when input has ended. The prompt row
    /// is cleared after reading.
    /// </summary>
    public static string InputPrompt(string prompt) {
        int top = Console.CursorTop;

        Console.Write(prompt + ": ");

        string? answer = Console.ReadLine();
        Console.SetCursorPosition(0, top);
        Console.Write(new string(' ', Console.WindowWidth));
        Console.SetCursorPosition(0, top);

        return answer;
    }

    /// <summary>
    /// Without a list it offers y/n. The loop runs at least once because of first, and it repeats
    /// until the typed text matches some choice's Input, ignoring case.
    /// </summary>
    public static string MakeChoice(List<Choice>? choices = null) {
        if (choices == null)
            choices = new List<Choice>()
            {
                new() {Input = "y", Name = "Yes"},
                new() {Input = "n", Name = "No"}
            };

        Console.WriteLine("Please select one of the following:\n");

        foreach (var choice in choices) {
            Console.WriteLine($"({choice.Input}): {choice.Name}");
        }

        Console.WriteLine("");

        int top = Console.CursorTop;

        string? input = null;
        bool first = true;
        // Each pass lower-cases both sides. For example, with the default choices, "N" becomes
        // "n", matches, ends the loop and is returned as "n".
        while (first || !choices.Select(c => c.Input.ToLower()).Contains(input.ToLower())) {
            if (!first) {
                Console.WriteLine(
                    $"Please input one of the available choices: {string.Join(", ", choices.Select(c => c.Input))}");
            }

            first = false;
            Console.Write($"Input ({string.Join(", ", choices.Select(c => c.Input))}): ");
            input = Console.ReadLine();
            // Blanks the input row and returns to it, so the next prompt is written over it.
            Console.SetCursorPosition(0, top);
            Console.Write(new string(' ', Console.WindowWidth));
            Console.SetCursorPosition(0, top);
        }

        return input.ToLower();
    }

    /// <summary>
    /// Asks for a folder with the folder picker; null when the dialog is cancelled.
    /// </summary>
    public static string? PickFolder(string title) {
        using CommonOpenFileDialog dialog = new();
        dialog.IsFolderPicker = true;
        dialog.Title = title;

        // A folder path that is blank or whitespace also yields null.
        return dialog.ShowDialog() == CommonFileDialogResult.Ok && !string.IsNullOrWhiteSpace(dialog.FileName)
            ? dialog.FileName
            : null;
    }

    /// <summary>
    /// Runs in order: project name, mod folder, file copy, shortcut, then the deployment step.
    /// Cancelling the folder dialog returns before anything is written to disk.
    /// </summary>
    public static void EmbedInMod() {
        Print(@"Welcome, modder!

We will now set up your mod for Gideon.
This process will lead you through several prompts and questions.
Please read them carefully.
", true);

        Print($@"Please provide a [Project Name] for your Gideon deployment.

This will be used to name the Gideon project folder, and it will
appear in the Gideon console for your users.

Please make sure your name is unique and is not going to be used
by other people's Gideon projects!

Your selected name will be stripped of non-ASCII characters and
whitespace to form the project folder.
");
        string projectName = null;
        string properName = null;
        // Asks again while the name is blank or leaves no folder name.
        while (string.IsNullOrWhiteSpace(projectName)) {
            var input = InputPrompt("Project name");
            if (!string.IsNullOrWhiteSpace(input)) {
                properName = input;
                // Removes non-ASCII runs, then all whitespace and the characters that file names
                // may not hold. For example, "Mön Mod" becomes "MnMod".
                projectName = new string(System.Text.RegularExpressions.Regex.Replace(properName, @"[^\u0000-\u007F]+", string.Empty).ToCharArray()
                    .Where(c => !Char.IsWhiteSpace(c) && !Path.GetInvalidFileNameChars().Contains(c))
                    .ToArray());
                // Leaving here skips the message below, so it shows only after a blank input or
                // one that strips to nothing.
                if (projectName.Length > 0) {
                    break;
                }
            }
            Print($"Please provide your project name.");
        }

        Print($@"You have selected the [Project Name]: {properName} (Folder name: {projectName})
        ");
        Thread.Sleep(2000);

        Print($@"Now, select the [Mod Folder] in the following dialog.

This is the folder in which you will ship your Gideon project.
This can be an empty folder (if you're making a standalone UI mod using Gideon),
or your existing mod folder containing the regulation.bin file and/or folders
like menu, chr, map...
", true);
        // Created outside the try so that the finally block disposes it on every path, including
        // the early return on cancel.
        CommonOpenFileDialog modPathDialog = new();

        string modPath;

        try {
            modPathDialog.IsFolderPicker = true;
            modPathDialog.Title = "Select mod folder...";
            var modPathResult = modPathDialog.ShowDialog();
            if (modPathResult == CommonFileDialogResult.Ok &&
                !string.IsNullOrWhiteSpace(modPathDialog.FileName))
                modPath = modPathDialog.FileName;
            else {
                return;
            }

            Print("Populating deployment folder...");
            // CreateDirectory also creates the menu folder if it is missing, and does nothing when
            // the folder already exists.
            var modFolder = modPath + "\\menu\\deploy";
            Directory.CreateDirectory(modFolder);
            // Copies only the top-level files of the running program's folder, not its subfolders,
            // and overwrites copies left by an earlier run.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)) {
                string destFile = modFolder + "\\" + Path.GetFileName(file);
                System.IO.File.Copy(file, destFile, true);
            }

            // Writes an empty Gideon.ini, replacing any file of that name, including one just
            // copied by the loop above.
            System.IO.File.WriteAllText(modFolder + "\\Gideon.ini", "");
            // These two assets sit in a subfolder, so the loop above skipped them and they are
            // copied by name.
            System.IO.File.Copy(AppDomain.CurrentDomain.BaseDirectory + "\\Assets\\user.bat", modFolder + "\\user.bat",
                true);
            System.IO.File.Copy(AppDomain.CurrentDomain.BaseDirectory + "\\Assets\\SB_KG.layout",
                modFolder + "\\SB_KG.layout", true);
            // The project folder uses the stripped name, the same name that UserMode builds its
            // projects paths from.
            Directory.CreateDirectory(modFolder + $"\\projects\\{projectName}");

            var wsh = new WshShell();
            // The shortcut's name leaves out the characters that file names may not hold.
            string shortcutName = $"Setup UI Images ({string.Concat(properName.Split(Path.GetInvalidFileNameChars()))})";
            string path = Path.Combine(modPath, shortcutName + ".lnk");
            // Deletes an earlier shortcut of the same name, so a rerun replaces it instead of
            // updating the old one.
            if (System.IO.File.Exists(path)) {
                System.IO.File.Delete(path);
            }
            IWshShortcut shortcut = (IWshShortcut)wsh.CreateShortcut(path);
            shortcut.Description = "Install the UI images for " + properName + ".";
            shortcut.WorkingDirectory = "";
            // The target is the command interpreter from the COMSPEC variable, and /C makes it run
            // the batch file and then close.
            shortcut.TargetPath = "%COMSPEC%";
            // The batch path is relative, so it resolves from the mod folder that contains the
            // shortcut. The project name is quoted, so that characters such as "&" stay in it.
            shortcut.Arguments = $@"/C .\menu\deploy\user.bat ""{projectName}""";
            shortcut.Save();

            Print($@"
You have selected the [Mod Folder]: {modPath}
", false);

            Thread.Sleep(2000);

            Print($@"Gideon has been deployed in the mod folder.

Next, we will choose which textures your Gideon project will deploy,
and where you store the raw files that will be bundled with your project:

1) 00_Solo DDS textures (Lore description icons, loading screens)
2) 01_common DDS textures (UI elements, icon sheets)
3) 01_common Layout files (Extend available icon sheets, change sheet positions)
", true);

            // On a nonzero code the method stops before the success messages, but the files and
            // shortcut written above stay in place.
            var response = Deployment.UpdateDeployment(modPath, projectName, properName);
            if (response.Code != 0) {
                Print($"Error while creating deployment files:\n{response}");
                return;
            }
            else {
                Print(response.ToString(), false);
            }
            Thread.Sleep(1500);
            
            Print($@"Your Gideon project ""{properName}"" was successfully deployed!
", true);
            Print($@"You may launch Gideon with your created shortcut, or via Gideon.exe from
your mod folder\menu\deploy to update your archives as needed.
Launch the ""{shortcutName}"" shortcut to try out the process for yourself,
and confirm everything works fine.
", true);
            Print($@"IMPORTANT: After testing, do NOT release the finished archives with your mod!!
ONLY the menu\deploy folder, and the shortcut, should be uploaded.
Gideon will create the archives from the user's game automatically when they run the shortcut.
Instruct your users to launch the ""{shortcutName}"" shortcut before playing.
", true);
        }
        finally {
            modPathDialog.Dispose();
        }
    }

    /// <summary>
    /// Each of solo, common and layout is enabled only if projectSettings lists it and its folder
    /// exists under menu\deploy\projects\projectName. Unpacking runs first, then the Solo, Common
    /// and Layout packs and the PS4 conversion. The first nonzero code shows an error box and
    /// returns, which leaves the output of earlier steps in place.
    /// </summary>
    public static void UserMode(string modPath, string projectName, string properName, string[] projectSettings)
    {
        MessageBox.Show(
            $@"Welcome!

This tool will try to install the UI textures for {properName}.
You'll need to run this again if you update the underlying mod, or this Gideon project.",
            "Gideon UI Texture Deployer", MessageBoxButtons.OK, MessageBoxIcon.Information);

        bool solo = projectSettings.Contains("solo") &&
                    Directory.Exists(modPath + "\\menu\\deploy\\projects\\" + projectName + "\\solo");
        bool common = projectSettings.Contains("common") &&
                      Directory.Exists(modPath + "\\menu\\deploy\\projects\\" + projectName + "\\common");
        bool layout = projectSettings.Contains("layout") &&
                      Directory.Exists(modPath + "\\menu\\deploy\\projects\\" + projectName + "\\layout");
        bool ps4Convert = false;
        // The PS4 question is asked only when layout is off or the project's layout folder has no
        // SB_KG.layout file. Short-circuiting means the folder is not listed when layout is false,
        // so a missing folder is never read.
        if (!layout ||
            !Directory.GetFiles(modPath + "\\menu\\deploy\\projects\\" + projectName + "\\layout")
                .Any(file => file.Contains("SB_KG.layout")))
        {
            DialogResult result = MessageBox.Show(
                $@"Would you like to change your controller prompts to the PS4 button layout?",
                "PS4 buttons?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

            // Cancel ends the run before any unpacking. No continues without the conversion.
            if (result == DialogResult.Cancel)
            {
                Print($"Installation aborted by user.");
                return;
            }
            else if (result == DialogResult.Yes)
            {
                ps4Convert = true;
            }
        }
        Print($"Unpacking files from the ELDEN RING directory, please wait...\n");
        // The third flag is true when either layout packing or the PS4 conversion will run.
        Message unpackMsg = AssetUnpacker.CreateAssets(modPath, solo, common, layout || ps4Convert);

        if (unpackMsg.Code != 0)
        {
            MessageBox.Show("Something went wrong during the unpacking process:\n" + unpackMsg, "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        else
        {
            Print(unpackMsg.ToString(), false);
        }

        if (solo)
        {
            Print($"Packing the Solo archive, please wait...");
            Message solo00Msg = TexturePacker.PackSolo(modPath, projectName);

            if (solo00Msg.Code != 0)
            {
                MessageBox.Show("Something went wrong while packing the Solo archive:\n" + solo00Msg, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else
            {
                Print(solo00Msg.ToString(), false);
            }
        }

        if (common)
        {
            Print($"Packing the Common archive, please wait...");
            Message common01Msg = TexturePacker.PackCommon(modPath, projectName);

            if (common01Msg.Code != 0)
            {
                MessageBox.Show("Something went wrong while packing the Common archive:\n" + common01Msg, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else
            {
                Print(common01Msg.ToString(), false);
            }
        }

        if (layout)
        {
            Print($"Packing the Layout archive, please wait...");
            Message layout01Msg = TexturePacker.PackLayout(modPath, projectName);

            if (layout01Msg.Code != 0)
            {
                MessageBox.Show("Something went wrong while packing the Layout archive:\n" + layout01Msg, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else
            {
                Print(layout01Msg.ToString(), false);
            }
        }

        // Runs after layout packing, so it comes last of all the archive steps.
        if (ps4Convert)
        {
            Print("\n\nApplying PS4 controller layout...", false);
            var ps4Msg = TexturePacker.PackPS4IconLayout(modPath);
            if (ps4Msg.Code != 0)
            {
                MessageBox.Show("Something went wrong during the PS4 layout process:\n" + ps4Msg, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else
            {
                Print(ps4Msg.ToString(), false);
            }
        }

        string successMessage = "\nProcess complete!\nYou can now launch the mod and enjoy it with the provided UI textures.";

        Print("\n" + successMessage, false);
        // The same text goes to the console and to a message box, and the box waits until it is
        // closed.
        MessageBox.Show(successMessage, "Success", MessageBoxButtons.OK, MessageBoxIcon.None);
    }

    /// <summary>
    /// Result of a step. Code 0 means success. ToString returns only Text, so the error boxes and
    /// prints above show Text and never Code or Payload.
    /// </summary>
    public class Message
    {
        public string Text;
        public int Code;
        public string Payload;

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// A menu entry for MakeChoice. Input is the text the user types, matched without regard to
    /// case, and Name is the label shown beside it.
    /// </summary>
    public class Choice
    {
        public string Input;
        public string Name;
    }

}

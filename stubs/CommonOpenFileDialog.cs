// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (the Windows API Code Pack, COM-based and not
// served here): the folder picker that Gideon calls, over Windows Forms' FolderBrowserDialog.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs;

public enum CommonFileDialogResult
{
    Ok,
    Cancel
}

public class CommonOpenFileDialog : IDisposable
{
    private readonly FolderBrowserDialog dialog = new();

    public bool IsFolderPicker { get; set; }
    public string Title { get; set; }
    public string FileName => dialog.SelectedPath;

    public CommonFileDialogResult ShowDialog()
    {
        dialog.Description = Title;
        return dialog.ShowDialog() == DialogResult.OK ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
    }

    public void Dispose()
    {
        dialog.Dispose();
    }
}

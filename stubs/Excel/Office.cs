// Stand-in for Excel (host program, not served here): the Office file dialog that Application.FileDialog gives.
using System.IO;

namespace Microsoft.Office.Core;

public enum MsoFileDialogType { msoFileDialogOpen = 1 }

/// <summary>Excel's file dialog, shown as a WinForms open-file dialog.</summary>
public class FileDialog {
    public bool AllowMultiSelect { get; set; }
    public string Title { get; set; }
    public string InitialFileName { get; set; }
    public FileDialogSelectedItems SelectedItems { get; } = new FileDialogSelectedItems();

    /// <summary>-1 when the user chose OK, 0 on cancel.</summary>
    public int Show() {
        using (var d = new System.Windows.Forms.OpenFileDialog { Multiselect = AllowMultiSelect, Title = Title }) {
            if (Directory.Exists(InitialFileName ?? "")) d.InitialDirectory = InitialFileName;
            else if (!string.IsNullOrEmpty(InitialFileName)) d.FileName = InitialFileName;
            if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK) return 0;
            SelectedItems.Items = d.FileNames;
            return -1;
        }
    }
}

public class FileDialogSelectedItems {
    internal string[] Items = new string[0];
    public string Item(int Index) => Items[Index - 1];
}

/*
 * Shows WPF dialogs for picking signable files, an input folder and an output root, each owned by
 * an optional window. A cancelled or closed dialog yields an empty list or null instead of
 * throwing.
 */
using Microsoft.Win32;
using System.Windows;
using System.IO;

namespace CodeSigner.App.Services;

internal sealed class WindowsWorkbenchDialogs : IWorkbenchDialogs
{
    public IReadOnlyList<string> PickExeFiles(Window? owner)
    {
        var dialog = new OpenFileDialog
        {
            Title = "添加支持的签名文件",
            Filter = SupportedSigningFileDialogFilter,
            AddExtension = false,
            CheckFileExists = true,
            Multiselect = true
        };

        // ShowDialog returns a nullable bool, and only true counts as a selection.
        return dialog.ShowDialog(owner) == true
            ? dialog.FileNames
            : Array.Empty<string>();
    }

    public string? PickInputFolder(Window? owner)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "添加包含支持签名文件的文件夹",
            Multiselect = false
        };
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    public string? PickOutputRoot(Window? owner, string? currentOutputRoot)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择输出目录",
            Multiselect = false
        };

        // The current output root is preselected only when it names an existing folder; otherwise
        // the dialog picks its own start location.
        if (!string.IsNullOrWhiteSpace(currentOutputRoot) && Directory.Exists(currentOutputRoot))
        {
            dialog.InitialDirectory = currentOutputRoot;
        }

        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// Label and pattern pairs are separated by '|': the first pair lists the supported extensions
    /// and the second allows all files.
    /// </summary>
    private const string SupportedSigningFileDialogFilter = "支持的签名文件 (*.exe;*.dll;*.ocx;*.cpl;*.scr;*.sys;*.drv;*.ax;*.acm;*.efi;*.msi;*.msp;*.msm;*.cab;*.cat;*.appx;*.appxbundle;*.msix;*.msixbundle;*.ps1;*.psm1;*.psd1;*.ps1xml;*.cdxml;*.xaml;*.vbs;*.js;*.jse;*.vbe;*.wsf)|*.exe;*.dll;*.ocx;*.cpl;*.scr;*.sys;*.drv;*.ax;*.acm;*.efi;*.msi;*.msp;*.msm;*.cab;*.cat;*.appx;*.appxbundle;*.msix;*.msixbundle;*.ps1;*.psm1;*.psd1;*.ps1xml;*.cdxml;*.xaml;*.vbs;*.js;*.jse;*.vbe;*.wsf|所有文件 (*.*)|*.*";
}

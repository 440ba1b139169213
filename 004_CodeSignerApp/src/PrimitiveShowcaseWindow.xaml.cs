/*
 * Fills the showcase window's read-only queue grid with two fixed sample rows by making the array
 * its data context.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace CodeSigner.App;

public partial class PrimitiveShowcaseWindow
{
    private static readonly PrimitiveQueueRow[] SampleRows =
    [
        new("library-sample", "C:\\release\\sample-library.dll", "正在辅助签名", "60%", "等待验证"),
        new("catalog-sample", "C:\\release\\sample-catalog.cat", "待处理", "0%", "等待签名")
    ];

    private sealed record PrimitiveQueueRow(
        string Id,
        string Path,
        string State,
        string Progress,
        string Result);

    /// <summary>
    /// Hosts the dark-only, non-authoritative primitive review surface.
    /// </summary>
    public PrimitiveShowcaseWindow()
    {
        InitializeComponent();
        // The XAML grid binds ItemsSource to {Binding}, so this array becomes the row source, and
        // its columns are generated from the record's five properties.
        DataContext = SampleRows;
    }
}

/*
 * The footer line of the main window: the product name and the running version.
 */
namespace CodeSigner.App;

using System.Reflection;
using System.Windows.Controls;

internal sealed class BrandSupportFooter : TextBlock
{
    public BrandSupportFooter()
    {
        Text = "CodeSigner " + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? string.Empty);
        Margin = new System.Windows.Thickness(8, 4, 8, 4);
    }
}

// Stand-in for Syncfusion's SfCircularProgressBar (paid library, not served here):
// a plain WPF ProgressBar with the one extra property that the installer sets.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.ProgressBar")]

namespace Syncfusion.UI.Xaml.ProgressBar;

public class SfCircularProgressBar : System.Windows.Controls.ProgressBar
{
    public static readonly DependencyProperty ShowProgressValueProperty =
        DependencyProperty.Register(nameof(ShowProgressValue), typeof(bool), typeof(SfCircularProgressBar), new PropertyMetadata(true));

    /// <summary>
    /// Stored only; unlike Syncfusion's, nothing here shows the value.
    /// </summary>
    public bool ShowProgressValue
    {
        get => (bool)GetValue(ShowProgressValueProperty);
        set => SetValue(ShowProgressValueProperty, value);
    }
}

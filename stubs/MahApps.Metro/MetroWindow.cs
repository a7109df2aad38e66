// Stand-in for MahApps.Metro (not served by the package registry here): a plain Window under the MahApps names that Window1 uses.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}

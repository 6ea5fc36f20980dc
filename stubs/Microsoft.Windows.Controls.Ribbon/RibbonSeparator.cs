// Stand-in for the old WPF ribbon library: a ribbon separator is WPF's own Separator.
namespace Microsoft.Windows.Controls.Ribbon
{
    public class RibbonSeparator : System.Windows.Controls.Separator { }
}

using System.Windows.Controls;

namespace MultiServerSync.Views.Controls;

public partial class LogPanel : UserControl
{
    public LogPanel() => InitializeComponent();
}

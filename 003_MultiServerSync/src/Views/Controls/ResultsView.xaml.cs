using System.Windows;
using System.Windows.Controls;
using MultiServerSync.Services;
using Wpf.Ui.Controls;

namespace MultiServerSync.Views.Controls;

public partial class ResultsView : UserControl
{
    public ResultsView() => InitializeComponent();
}

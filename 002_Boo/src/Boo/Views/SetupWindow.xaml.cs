/*
 * Shows the setup view bound to the given SetupViewModel; the window itself only handles closing.
 */
using System.Windows;
using System.Windows.Controls;
using Boo.Ai;
using Boo.Services;
using Boo.ViewModels;

namespace Boo.Views;

public partial class SetupWindow : Window
{
    public SetupWindow(SetupViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

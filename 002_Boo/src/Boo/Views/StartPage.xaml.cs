/*
 * On a recent item's reveal click, runs the page view model's RevealRecentCommand with that row's
 * RecentProjectItem.
 */
using System.Windows;
using System.Windows.Controls;
using Boo.ViewModels;

namespace Boo.Views;

public partial class StartPage : UserControl
{
    public StartPage() => InitializeComponent();

    private void RevealRecent_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is RecentProjectItem r
            && DataContext is StartViewModel vm)
            vm.RevealRecentCommand.Execute(r);
    }
}

using System.Windows;
using System.Windows.Input;

namespace Boo.Workspace;

/// <summary>La ventana del centro de operaciones de un proyecto, una por carpeta.</summary>
public partial class WorkspaceWindow : Window
{
    public WorkspaceWindow(WorkspaceViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void Files_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Files.SelectedItem is FileNode node && DataContext is WorkspaceViewModel vm)
            vm.OpenFileCommand.Execute(node);
    }
}

/*
 * Typed question for the selected explanation; each edit re-checks whether AskQuestionCommand can
 * run.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boo.ViewModels;

public sealed partial class MainViewModel
{
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskQuestionCommand))]
    private string _questionText = "";
}

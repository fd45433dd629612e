/*
 * Reacts to the generated property-change hooks. Each filter change (layer, category, search text,
 * project) re-runs the Explanations view's filter and re-announces Recent or RecentTitle. The
 * project and notification hooks also save the choice through the settings store. Selecting an
 * explanation clears the question box and marks the explanation read, which refreshes the sidebar
 * counts and saves the store.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Boo.Models;
using Boo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boo.ViewModels;

public sealed partial class MainViewModel
{
    partial void OnSelectedLayerChanged(CategoryFilter value)
    {
        Explanations?.Refresh();
        OnPropertyChanged(nameof(Recent));
    }

    partial void OnIsHomeChanged(bool value)
    {
        if (value) Start.RefreshRecent();
    }

    partial void OnSelectedProjectChanged(ProjectItem value)
    {
        // While the constructor restores the last project, _initialized is still false, so that
        // restore does not leave the home screen.
        if (_initialized) IsHome = false;

        Explanations.Refresh();
        OnPropertyChanged(nameof(RecentTitle));

        // Sin este guard el constructor se guardaría la misma preferencia que
        // acaba de leer de vuelta.
        if (!_initialized || value is null) return;
        var settings = _settings.Current.Copy();
        // The all item is stored as null, so on the next start the constructor falls back to the
        // name of the last opened project folder.
        settings.LastViewedProject = value.IsAll ? null : value.Name;
        _settings.Save(settings);

        // This runs after Refresh, so the first item of the newly filtered view becomes the
        // selection.
        SelectLatest();
    }

    partial void OnSelectedCategoryChanged(CategoryFilter value)
    {
        Explanations.Refresh();
        OnPropertyChanged(nameof(Recent));
    }

    partial void OnSearchTextChanged(string value)
    {
        Explanations.Refresh();
        OnPropertyChanged(nameof(Recent));
    }

    partial void OnSystemNotificationsChanged(bool value)
    {
        var settings = _settings.Current;
        // Saving is skipped when the value already matches, as it does when the constructor copies
        // the stored setting into this property.
        if (settings.SystemNotifications == value) return;
        settings.SystemNotifications = value;
        _settings.Save(settings);
    }

    partial void OnSelectedChanged(Explanation? value)
    {
        QuestionText = "";
        // Only an unread item triggers the refresh and save; reselecting a read item just clears
        // the question box.
        if (value is { IsRead: false })
        {
            value.IsRead = true;
            RefreshProjects();
            _store.SaveAsync();
        }
    }
}

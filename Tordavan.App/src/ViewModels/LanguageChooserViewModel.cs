using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tordavan.Core.Localization;

namespace Tordavan.App.ViewModels;

/// <summary>The first start's language list; <see cref="Chosen"/> is what App stores.</summary>
public sealed partial class LanguageChooserViewModel : ObservableObject
{
    public LanguageChooserViewModel(Language preselected)
    {
        Languages = Enum.GetValues<Language>().Select(l => new LanguageChoice(l) { IsSelected = l == preselected }).ToList();
        Chosen = preselected;
    }

    public IReadOnlyList<LanguageChoice> Languages { get; }

    public Language Chosen { get; private set; }

    [RelayCommand]
    private void Select(LanguageChoice? choice)
    {
        if (choice is null) return;
        foreach (var item in Languages) item.IsSelected = item == choice;
        Chosen = choice.Language;
        // Shows the window's own texts in the language just picked.
        AppLanguage.Current = choice.Language;
    }
}

/// <summary>One language as the lists show it: its name in its own language.</summary>
public sealed partial class LanguageChoice(Language language) : ObservableObject
{
    public Language Language { get; } = language;

    public string DisplayName { get; } = language switch
    {
        Language.German => "Deutsch",
        Language.English => "English",
        Language.Spanish => "Español",
        Language.French => "Français",
        Language.Italian => "Italiano",
        Language.Polish => "Polski",
        Language.Portuguese => "Português",
        Language.Hindi => "हिन्दी",
        Language.Chinese => "中文",
        Language.Japanese => "日本語",
        _ => language.ToString(),
    };

    [ObservableProperty] private bool _isSelected;
}

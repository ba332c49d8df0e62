using System;
using Avalonia;
using Avalonia.Markup.Xaml;

namespace Tordavan.App.Localization;

/// <summary><c>{loc:Text Key}</c>: a binding to the key's text that follows <c>AppLanguage.Changed</c>.</summary>
public sealed class TextExtension(string key) : MarkupExtension
{
    public string Key { get; set; } = key;

    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.Follow(Key).ToBinding();
}

using System;
using Tordavan.Core.Localization;

namespace Tordavan.App.Localization;

/// <summary>Texts by key from the current language's table (the one <see cref="Strings"/> reads).</summary>
public static class Loc
{
    public static string Text(string key) => Strings.Get(key);

    /// <summary>The text now and again after every change of language.</summary>
    internal static IObservable<string> Follow(string key) => new Following(key);

    private sealed class Following(string key) : IObservable<string>
    {
        public IDisposable Subscribe(IObserver<string> observer)
        {
            Action push = () => observer.OnNext(Text(key));
            AppLanguage.Changed += push;
            push();
            return new Unsubscriber(() => AppLanguage.Changed -= push);
        }
    }

    private sealed class Unsubscriber(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}

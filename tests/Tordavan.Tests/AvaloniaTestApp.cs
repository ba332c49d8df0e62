/*
 * Registers, for this assembly's Avalonia headless tests, an AppBuilder that runs the program's
 * App on the headless platform with Skia drawing.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Tordavan.Tests.AvaloniaTestApp))]

namespace Tordavan.Tests;

/// <summary>The program's own App under Avalonia's headless platform.</summary>
public static class AvaloniaTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Tordavan.App.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

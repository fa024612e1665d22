using System;
using System.IO;
using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using MelroFen.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
// One App for the whole run: a language server or timer left by one test could otherwise make
// the next test's dispatcher before its App is set up.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace MelroFen.Tests;

/// <summary>
/// Starts the program's App headless, with a home folder of its own so that the tests never
/// touch the user's settings or projects.
/// </summary>
public class TestAppBuilder
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "melrofen-tests-" + Environment.ProcessId);

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseOwnHome()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>().UseReactiveUI().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

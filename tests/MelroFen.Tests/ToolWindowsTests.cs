/*
 * Drives the Settings window, the VHDL and Qsys converters, the string converter, the wait
 * calculator, Info, Changelog and the terminal through their view models and, where rendering
 * matters, their shown windows. Settings tests first replace Global.Options and
 * Global.SettingsViewModel with fresh objects, so each starts from defaults and its changes land
 * on the global options the program reads. Converter tests create an empty project in a unique
 * folder and load it through MainDock, and the converted files are then checked in that folder and
 * in the loaded project. WaitForAsync polls a condition while pumping the UI dispatcher, for steps
 * that finish asynchronously, such as a message box opening, a download ending or a shell
 * printing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Markdown.Avalonia;
using MelroFen.Data;
using MelroFen.Project;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Windows;
using StandInServers;
using Xunit;

namespace MelroFen.Tests;

/// <summary>
/// Area K: the Settings window, the converters, the wait calculator, Info, Changelog and the
/// terminal.
/// </summary>
public class ToolWindowsTests
{
    /// <summary>
    /// Each call gets a fresh folder under the home's kl folder, named by a GUID, so tests never
    /// see each other's files.
    /// </summary>
    internal static string NewFolder()
    {
        var folder = Path.Combine(TestAppBuilder.Home, "kl", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Saves an empty project and loads it back through MainDock.ProjectFiles; the loaded instance,
    /// not root, is returned, and the tests search it for added files.
    /// </summary>
    internal static async Task<ProjectRoot> NewActiveProjectAsync(string folder)
    {
        var root = new ProjectRoot(Path.Combine(folder, "kl.vhdpproj"), false);
        await ProjectManager.SaveAsync(root);
        return (await MainDock.ProjectFiles.LoadProjectAsync(root.ProjectFilePath))!;
    }

    /// <summary>
    /// Polls every 20 ms for at most ms/20 rounds (250 for the default 5000 ms), running UI jobs in
    /// each round; it returns without failing on timeout, so the caller's own assertion reports it.
    /// </summary>
    internal static async Task WaitForAsync(Func<bool> condition, int ms = 5000)
    {
        for (var i = 0; i < ms / 20 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // A last run lets jobs queued by the final step finish before the caller checks.
        Dispatcher.UIThread.RunJobs();
    }

    private static SettingsWindow OpenSettings()
    {
        // Fresh options and view model, so a change made by an earlier test does not carry over.
        Global.Options = new Settings();
        Global.SettingsViewModel = new SettingsViewModel();
        var window = new SettingsWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// The first control of that type with the title; First throws when there is none.
    /// </summary>
    private static T Control<T>(SettingsPageModel page, string title) where T : SettingModel =>
        page.Controls.OfType<T>().First(x => x.Title == title);

    private static SettingsPageModel Page(string header) =>
        (SettingsPageModel)Global.SettingsViewModel.SettingPages.First(x => x.Header == header);

    [AvaloniaFact]
    public void SettingsOpenAtEachPage()
    {
        var window = OpenSettings();
        var list = window.FindControl<ListBox>("PageItems")!;
        var headers = new[] { "General", "Editor", "Languages", "Team Explorer", "Simulator", "Arduino", "NIOS", "Dev. options" };
        // Pins the eight pages in their order.
        Assert.Equal(headers, Global.SettingsViewModel.SettingPages.Select(x => x.Header));
        foreach (var header in headers)
        {
            Global.SettingsViewModel.SelectedItem = Page(header);
            Dispatcher.UIThread.RunJobs();
            // Selecting a page shows its own Controls collection in the list, expands it, and
            // renders the first control's title.
            Assert.Same(Page(header).Controls, list.ItemsSource);
            Assert.True(Page(header).IsExpanded);
            Assert.Contains(list.GetVisualDescendants().OfType<TextBlock>(), x => x.Text == Page(header).Controls[0].Title);
        }
        // Subtitles group the Languages page; one of them is the VHDL section.
        Assert.Contains(Page("Languages").Subtitles, x => x.Header == "VHDL Language Support");
        window.Close();
    }

    [AvaloniaFact]
    public void OptionsOfEachKindAreWrittenAndPathsValidated()
    {
        var window = OpenSettings();
        var general = Page("General");
        // Turning change detection off disables the dependent "Ask before reloading" box.
        Control<SettingModelCheckBox>(general, "Detect external file changes").Value = false;
        Assert.False(Global.Options.DetectExternalFileChange);
        Assert.False(Control<SettingModelCheckBox>(general, "Ask before reloading").IsEnabled);

        Control<SettingModelComboBox>(Page("Editor"), "Font size").OptionValue = "20";
        Assert.Equal(20, Global.Options.EditorFontSize);
        // A value that is not a number is ignored, and the option keeps 20.
        Control<SettingModelComboBox>(Page("Editor"), "Font size").OptionValue = "big";
        Assert.Equal(20, Global.Options.EditorFontSize);

        var sim = Page("Simulator");
        Control<SettingModelTextBox>(sim, "GHDL Options").Value = "--std=08";
        Assert.Equal("--std=08", Global.Options.GhdlOptions);
        // The text "44" is stored as the number 44.
        Control<SettingModelTextBox>(sim, "Line height (px)").Value = "44";
        Assert.Equal(44, Global.Options.SimLineHeight);

        var folder = NewFolder();
        var ghdl = Control<SettingModelFilePathValid>(sim, "GHDL path");
        // A file path that does not exist gets a red border; once the file exists the border is
        // green and the option is stored.
        ghdl.Value = Path.Combine(folder, "missing-ghdl");
        Assert.Equal(Brushes.Red, ghdl.BorderBrush);
        File.WriteAllText(Path.Combine(folder, "ghdl"), "");
        ghdl.Value = Path.Combine(folder, "ghdl");
        Assert.Equal(Brushes.Green, ghdl.BorderBrush);
        Assert.Equal(Path.Combine(folder, "ghdl"), Global.Options.GhdlPath);

        var modelsim = Control<SettingModelFolderPathValid>(sim, "Modelsim path");
        modelsim.Value = folder;
        // The Modelsim folder is valid only once it holds bin/vlib, so the empty folder is red.
        Assert.Equal(Brushes.Red, modelsim.BorderBrush);
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        File.WriteAllText(Path.Combine(folder, "bin", "vlib"), "");
        // A trailing '/' is dropped before the path is stored.
        modelsim.Value = folder + "/";
        Assert.Equal(folder, Global.Options.ModelsimPath);
        Assert.Equal(Brushes.Green, modelsim.BorderBrush);

        var languages = Page("Languages");
        // The VHDL language server can be switched on only once its path points at an existing
        // file.
        var vhdlActive = languages.Controls.OfType<SettingModelCheckBox>().First(x => x.Description.Contains("VHDL Language Server"));
        Assert.False(vhdlActive.IsEnabled);
        languages.Controls.OfType<SettingModelFilePathValid>().First(x => x.Description.Contains("VHDL")).Value = Path.Combine(folder, "ghdl");
        Assert.True(vhdlActive.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public void ThemeSwitchesTheColours()
    {
        var window = OpenSettings();
        ThemeManager.Instance.Initialize();
        Assert.Equal(new[] { "Dark", "Light" }, Control<SettingModelComboBox>(Page("General"), "Theme").Items);
        Control<SettingModelComboBox>(Page("General"), "Theme").OptionValue = "Light";
        Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        // The Light theme sets the background brush resource to white.
        Assert.Equal(Colors.White, ((SolidColorBrush)Application.Current.FindResource("ThemeBackgroundBrush")!).Color);
        // Setting the option directly, without the combo box, also switches the theme back.
        Global.Options.Theme = "Dark";
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SaveWritesTheFileAndResetRestoresDefaultsButPaths()
    {
        var window = OpenSettings();
        Global.Options.EditorFontSize = 25;
        Global.Options.GhdlPath = "/opt/ghdl/bin/ghdl";
        // Okay writes the options as XML to the settings file.
        Global.SettingsViewModel.Okay(window);
        Assert.Contains("<EditorFontSize>25</EditorFontSize>", File.ReadAllText(Global.SettingsFilePath));

        window = new SettingsWindow();
        window.Show();
        // ResetAsync asks for confirmation in a message box owned by the window; the test waits
        // until it opens and presses Yes by raising Click.
        var reset = Global.SettingsViewModel.ResetAsync(window);
        await WaitForAsync(() => window.OwnedWindows.Count > 0);
        var yes = window.OwnedWindows.OfType<MessageBoxWindow>().Single().GetVisualDescendants().OfType<Button>().First(x => (string?)x.Content == "Yes");
        yes.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await reset;
        // Reset restores the default font size of 13 but keeps the GHDL path, and writes the file
        // again.
        Assert.Equal(13, Global.Options.EditorFontSize);
        Assert.Equal("/opt/ghdl/bin/ghdl", Global.Options.GhdlPath);
        Assert.Contains("<EditorFontSize>13</EditorFontSize>", File.ReadAllText(Global.SettingsFilePath));
        window.Close();
    }

    [AvaloniaFact]
    public async Task VhdlEntityBecomesAVhdpComponentInTheProject()
    {
        var folder = NewFolder();
        var project = await NewActiveProjectAsync(folder);
        // The source .vhd sits in a folder of its own; the result goes into the project's folder.
        var vhd = Path.Combine(NewFolder(), "blink.vhd");
        File.WriteAllText(vhd, "library ieee;\nuse ieee.std_logic_1164.all;\nentity blink is\n  port (\n    clk_in : in std_logic;\n    led : out std_logic\n  );\nend blink;\n" +
            "architecture rtl of blink is\n  signal s : std_logic := '0';\nbegin\n  led <= s;\n  process (clk_in) begin if rising_edge(clk_in) then s <= not s; end if; end process;\nend rtl;\n");
        var window = new VhdlConverterWindow();
        var vm = (VhdlConverterViewModel)window.DataContext!;
        vm.VhdlPath = vhd;
        Assert.True(vm.CanConvert);
        // The clock choice offers "EMPTY" first, then the ports in order.
        Assert.Equal(new[] { "EMPTY", "clk_in", "led" }, vm.Signals);
        vm.SelectedSignal = "clk_in";
        // Picking clk_in as the clock drops it from the ports and rewrites its uses as CLK.
        Assert.True(vm.Convert(window));

        var vhdp = File.ReadAllText(Path.Combine(folder, "blink.vhdp"));
        Assert.StartsWith("Component blink", vhdp);
        Assert.Contains("rising_edge(CLK)", vhdp);
        Assert.DoesNotContain("clk_in", vhdp);
        // The converted file is also added to the loaded project.
        Assert.NotNull(project.Search("blink.vhdp"));

        // A clock that is the last port goes with the ";" before it.
        File.WriteAllText(vhd, "entity tick is port ( q : out std_logic; clk : in std_logic ); end tick;\narchitecture a of tick is begin q <= clk; end a;\n");
        window = new VhdlConverterWindow();
        vm = (VhdlConverterViewModel)window.DataContext!;
        vm.VhdlPath = vhd;
        vm.SelectedSignal = "clk";
        Assert.True(vm.Convert(window));
        Assert.StartsWith("Component tick\n(\n q : out std_logic\n)", File.ReadAllText(Path.Combine(folder, "tick.vhdp")));
    }

    [AvaloniaFact]
    public async Task QsysAndQipAreImportedIntoTheProject()
    {
        var folder = NewFolder();
        var project = await NewActiveProjectAsync(folder);
        var source = NewFolder();
        var vhd = Path.Combine(source, "nios.vhd");
        // A component declaration with a generic and a vector port, both of which the wrapper
        // keeps.
        File.WriteAllText(vhd, "component nios is\n  generic ( W : integer := 8 );\n  port ( clk_clk : in std_logic; led_export : out std_logic_vector(7 downto 0) );\nend component nios;\n");
        File.WriteAllText(Path.Combine(source, "nios.qsys"), "<system name=\"nios\"/>");
        // Setting both paths makes the Qsys conversion available.
        var vm = new VhdlConverterViewModel { VhdlPath = vhd, QsysPath = Path.Combine(source, "nios.qsys") };
        Assert.True(vm.CanConvertQsys);
        // Convert2 writes the wrapper nios.qsys.vhdp and copies nios.qsys into the project;
        // ErrorString is shown if it fails.
        Assert.True(vm.Convert2(new Window()), vm.ErrorString);
        var wrapper = File.ReadAllText(Path.Combine(folder, "nios.qsys.vhdp"));
        Assert.StartsWith("Component nios", wrapper);
        Assert.Contains("Generic", wrapper);
        Assert.Contains("led_export", wrapper);
        Assert.True(File.Exists(Path.Combine(folder, "nios.qsys")));

        // For a .qip, the VHDL file and the .qip itself are copied, and the .qip becomes a project
        // file.
        var ip = Path.Combine(source, "pll.vhd");
        File.WriteAllText(ip, "entity pll is port ( inclk0 : in std_logic; c0 : out std_logic ); end pll;\n");
        File.WriteAllText(Path.Combine(source, "pll.qip"), "set_global_assignment -name VHDL_FILE pll.vhd");
        vm = new VhdlConverterViewModel { VhdlPath = ip, QsysPath = Path.Combine(source, "pll.qip") };
        Assert.True(vm.Convert2(new Window()));
        Assert.True(File.Exists(Path.Combine(folder, "pll.vhd")));
        Assert.True(File.Exists(Path.Combine(folder, "pll.qip")));
        Assert.NotNull(project.Search("pll.qip"));
    }

    [AvaloniaFact]
    public void StringConverterConvertsBothWays()
    {
        var window = new StringConverterWindow();
        var vm = (StringConverterViewModel)window.DataContext!;
        // The C# text holds a real backslash and n, not a newline.
        vm.Source.Text = "Hi\\n";
        vm.Convert("StringToHEX");
        // To hex, the backslash-n counts as one newline byte, 0a; to ROM, each character stays its
        // own byte, 5c and 6e.
        Assert.Equal("x\"48690a\"", vm.Result.Text);
        vm.Convert("StringToROM");
        Assert.Equal("(x\"48\", x\"69\", x\"5c\", x\"6e\")", vm.Result.Text);
        vm.Source.Text = "x\"4869\"";
        vm.Convert("HEXToString");
        Assert.Equal("Hi", vm.Result.Text);
        // A single-digit byte such as x"a" is read as 0a, a newline.
        vm.Source.Text = "(x\"4f\", x\"4b\", x\"a\")";
        vm.Convert("ROMToString");
        Assert.Equal("OK\n", vm.Result.Text);
    }

    [AvaloniaFact]
    public void WaitCalculatorGivesClockCycles()
    {
        var window = new WaitCalculatorWindow();
        window.Show();
        var vm = (WaitCalculatorViewModel)window.DataContext!;
        // Frequency 50 with a wait of 10 gives 500000 cycles; unit index 2 then gives 500, a
        // thousandth of that.
        vm.Frequency = "50";
        vm.Wait = "10";
        // Runs UI jobs so the binding updates ResultBox.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("500000", window.FindControl<TextBox>("ResultBox")!.Text);
        vm.WaitUnit = 2;
        Assert.Equal("500", vm.Result);
        window.Close();
    }

    [AvaloniaFact]
    public void InfoShowsTheVersion()
    {
        var window = new InfoWindow();
        window.Show();
        // The window shows Global.VersionString in a text block of its own.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), x => x.Text == Global.VersionString);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ChangelogShowsTheNewestPartAsMarkdown()
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "changelog.md"), "# 0.9\n- old\n---\n# 1.0\n- **new** settings\n");
        // A local file server on port 18811 serves the changelog from the folder.
        using var server = new FileServer(18811, folder).Start();
        Global.Options.ChangelogUrl = server.Url + "changelog.md";
        var window = new ChangelogWindow();
        window.Show();
        var vm = (ChangelogViewModel)window.DataContext!;
        // Loading is asynchronous; wait until it has finished and text is set.
        await WaitForAsync(() => !vm.IsLoading && vm.ChangeLog != null);
        // Only the part after the last "---" is kept, including the newline after the separator.
        Assert.Equal("\n# 1.0\n- **new** settings\n", vm.ChangeLog);
        var text = window.GetVisualDescendants().OfType<MarkdownScrollViewer>().Single().Document.GetVisualDescendants().OfType<TextBlock>().ToList();
        // The heading renders bold, and the older section is not shown.
        Assert.Contains(text, x => x.Inlines?.Text == "1.0" && x.FontWeight == FontWeight.Bold);
        Assert.DoesNotContain(text, x => x.Inlines?.Text?.Contains("old") == true);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TerminalRunsAShellInTheFolder()
    {
        var folder = NewFolder();
        // Opens a terminal tab in the folder; it joins MainDock.Terminals and becomes the active
        // document.
        var terminal = Global.Factory.AddTerminal("Terminal", null, folder);
        Assert.Contains(terminal, MainDock.Terminals);
        Assert.Same(terminal, MainDock.DocumentDock.ActiveDockable);
        // "\r" submits the line as Enter would, and the shell prints its working folder.
        terminal.Session.Send("echo \"dir=$(pwd)\"\r");
        await WaitForAsync(() => terminal.Session.GetScreenText().Contains("dir=" + folder));
        Assert.Contains("dir=" + folder, terminal.Session.GetScreenText());
        // Closing the tab removes it from the list and ends the shell process, which may take a
        // moment to exit.
        Global.Factory.CloseDockable(terminal);
        Assert.DoesNotContain(terminal, MainDock.Terminals);
        await WaitForAsync(() => terminal.Session.HasExited);
        Assert.True(terminal.Session.HasExited);
    }
}

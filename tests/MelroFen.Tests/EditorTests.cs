/*
 * Drives the editor end to end on Avalonia's headless platform. Each test writes a small project
 * to disk with one VHDP file and one VHDL file, loads and analyzes it through the shared MainDock,
 * and then opens tabs to check editing, saving, highlighting, folding, formatting, hover,
 * autocorrect, the outline, search, tab switching and language servers. Global.Options, MainDock,
 * SearchList and LanguageServiceManager persist between tests, so each test uses its own project
 * folder name and removes its tabs and servers at the end. ShowAsync hosts a tab's EditView in its
 * own window, and WaitAsync polls a condition while pumping the UI dispatcher so queued UI work
 * and background analysis can finish.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.EditorExtensions;
using MelroFen.LanguageService;
using MelroFen.LanguageService.VHDP.Hover;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;
using MelroFen.Views.Controls;
using MelroFen.Views.DockViews;
using MelroFen.Views.Windows;
using Xunit;

namespace MelroFen.Tests;

/// <summary>
/// The editor jobs, run on a small VHDP project in the test's home folder.
/// </summary>
public class EditorTests
{
    private const string Vhdp = "Main\n(\n    led : OUT STD_LOGIC;\n)\n{\n    SIGNAL state : STD_LOGIC := '0';\n\n    Process ()\n    {\n        state <= NOT state;\n    }\n    led <= state;\n}\n";

    /// <summary>
    /// Writes Blink.vhdp, counter.vhd and a project file that lists both, then loads it through
    /// MainDock.ProjectFiles and analyzes every file before returning. Folding is switched on
    /// globally first because the folding checks later depend on it.
    /// </summary>
    private static async Task<ProjectRoot> CreateProjectAsync(string name)
    {
        Global.Options.UseFolding = true;
        // The test passes its own name, so its folder under the shared test home does not collide
        // with another test's project.
        var folder = Path.Combine(TestAppBuilder.Home, "MelroFen", "Projects", name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "Blink.vhdp"), Vhdp);
        File.WriteAllText(Path.Combine(folder, "counter.vhd"), "entity counter is\nend counter;\n");
        File.WriteAllText(Path.Combine(folder, name + ".vhdpproj"),
            "<Project><Items><File Path=\"Blink.vhdp\" /><File Path=\"counter.vhd\" /></Items></Project>");
        // The ! asserts that the load succeeded; a null result would throw NullReferenceException
        // at AnalyzeAllAsync rather than fail an assertion.
        var root = (await MainDock.ProjectFiles.LoadProjectAsync(Path.Combine(folder, name + ".vhdpproj")))!;
        await root.AnalyzeAllAsync();
        return root;
    }

    /// <summary>
    /// Looks up Blink.vhdp by its full path in the project tree; the cast fails if the match is not
    /// a VHDP file, and the ! assumes the search finds it.
    /// </summary>
    private static ProjectFileVhdp Blink(ProjectRoot root) => (ProjectFileVhdp)root.Search(Path.Combine(root.FolderPath, "Blink.vhdp"), true)!;

    /// <summary>
    /// Shows the tab's editor in a window and waits until its language help is attached.
    /// </summary>
    private static async Task<(Window window, EditViewModelBase tab)> ShowAsync(ProjectFile file)
    {
        var tab = await MainDock.AddTabAsync(file);
        // A main window left open by another test would show the tab too; it shows the welcome page.
        MainDock.DocumentDock.ActiveDockable = MainDock.Welcome;
        // Running queued jobs lets the dock apply the active-dockable change before the tab's view
        // is placed in a separate window.
        Dispatcher.UIThread.RunJobs();
        var window = new Window { Content = new EditView { DataContext = tab }, Width = 800, Height = 600 };
        window.Show();
        // If the editor never reports ready, the test fails here instead of typing into an editor
        // whose language help is still missing.
        Assert.True(await tab.WaitForEditorReadyAsync());
        return (window, tab);
    }

    /// <summary>
    /// Checks the condition, then runs dispatcher jobs and sleeps 50 ms, for at most ms / 50 rounds
    /// (600 rounds for the default 30000). It never fails by itself, so callers assert after it,
    /// and the last RunJobs flushes work queued during the final delay.
    /// </summary>
    private static async Task WaitAsync(Func<bool> condition, int ms = 30000)
    {
        for (var i = 0; i < ms / 50 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task OpenEditUndoSaveAndCloseATab()
    {
        var root = await CreateProjectAsync("EditJob");
        var file = Blink(root);
        var tab = await MainDock.AddTabAsync(file);
        // Adding a tab for a file that is already open returns the existing tab instead of opening
        // a second one.
        Assert.Same(tab, await MainDock.AddTabAsync(file));
        Assert.Contains(tab, MainDock.DocumentDock.VisibleDockables!);
        Assert.Equal(Vhdp, tab.CurrentDocument.Text);
        Assert.False(tab.IsDirty);

        tab.CurrentDocument.Insert(0, "-- edited\n");
        Assert.True(tab.IsDirty);
        Assert.False(tab.OnClose()); // unsaved: asks first (no answer here means cancel), the tab stays
        Assert.True(MainDock.OpenDocuments.ContainsKey(file));
        // Undoing the single insert restores the loaded text exactly.
        tab.CurrentDocument.UndoStack.Undo();
        Assert.Equal(Vhdp, tab.CurrentDocument.Text);

        tab.CurrentDocument.Insert(0, "-- saved\n");
        var saved = false;
        tab.FileSaved += (_, _) => saved = true;
        // FileSaved fires during the save, and the dirty flag and file contents are checked
        // afterwards.
        await tab.SaveAsync();
        Assert.True(saved);
        Assert.False(tab.IsDirty);
        Assert.StartsWith("-- saved\n", File.ReadAllText(file.FullPath));

        // Once the tab is saved, closing it through the dock factory removes it from both
        // OpenDocuments and the visible tabs, unlike the earlier OnClose.
        Global.Factory.CloseDockable(tab);
        Assert.False(MainDock.OpenDocuments.ContainsKey(file));
        Assert.DoesNotContain(tab, MainDock.DocumentDock.VisibleDockables!);
    }

    [AvaloniaFact]
    public async Task VhdpEditorHighlightsFoldsIndentsAndFollowsTheFontSize()
    {
        var root = await CreateProjectAsync("ViewJob");
        var (window, tab) = await ShowAsync(Blink(root));
        var box = tab.Editor!.CodeBox;
        Assert.Equal("VHDP", box.SyntaxHighlighting?.Name);

        // The VHDP editor is a TypeAssistance, and its FoldingManager holds the current folds.
        var foldings = ((TypeAssistance)tab.Editor).FoldingManager!;
        Assert.Equal(3, foldings.AllFoldings.Count()); // Main ( ), Main { }, Process { }

        // Typing keeps the outer blocks folded once the text settles.
        box.CaretOffset = Vhdp.IndexOf("{\n") + 1;
        box.TextArea.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        window.KeyTextInput("x");
        Assert.Contains("{\n    x\n", box.Text);
        await Task.Delay(700);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(3, foldings.AllFoldings.Count());

        // Formatting indents by the brackets and leaves blank lines empty.
        tab.CurrentDocument.Replace(box.Text.IndexOf("        state <= NOT"), 8, "");
        tab.AutoFormat();
        Assert.Contains("\n\n    Process ()\n    {\n        state <= NOT state;\n    }\n", box.Text);

        // Changing the option resizes the open editor directly, and DecreaseFont then lowers it by
        // one point, from 21 to 20.
        Global.Options.EditorFontSize = 21;
        Assert.Equal(21, box.FontSize);
        Global.MainWindowViewModel.DecreaseFont();
        Assert.Equal(20, box.FontSize);
        window.Close();
        MainDock.RemoveTab(tab.CurrentFile);
    }

    [AvaloniaFact]
    public async Task HoverShowsTheDeclarationOfASignal()
    {
        var root = await CreateProjectAsync("HoverJob");
        var (window, tab) = await ShowAsync(Blink(root));
        var evm = (EditViewModel)tab;
        var offset = Vhdp.IndexOf("state <= NOT") + 2;
        evm.Analyze!.ReadFile(tab.CurrentDocument.Text);
        var info = new VhdpHover(tab.Editor!.CodeBox, tab.CurrentFile, evm).GetTypeInfo("state", offset);
        // The hover text includes its own spacing: two spaces come before ":=".
        Assert.Equal("Signal state : STD_LOGIC  := '0'", info);
        window.Close();
        MainDock.RemoveTab(tab.CurrentFile);
    }

    [AvaloniaFact]
    public async Task ShortDeclarationIsRewrittenWhenSemicolonIsTyped()
    {
        var root = await CreateProjectAsync("AutocorrectJob");
        var (window, tab) = await ShowAsync(Blink(root));
        var box = tab.Editor!.CodeBox;
        // One past the first newline of "\n\n    Process", which is the start of the empty line
        // between the SIGNAL declaration and Process.
        var at = Vhdp.IndexOf("\n\n    Process") + 1;
        box.CaretOffset = at;
        box.TextArea.Focus();
        // Without a semicolon the typed text stays as it is; the ";" that follows triggers the
        // rewrite into a SIGNAL declaration with the name first.
        window.KeyTextInput("    std_logic_vector(7 downto 0) data := (others => '0')");
        window.KeyTextInput(";");
        Assert.Contains("\n    SIGNAL data : std_logic_vector(7 downto 0) := (others => '0');\n", box.Text);

        // In the brackets of Main a short port declaration becomes a port.
        box.CaretOffset = box.Text.IndexOf("STD_LOGIC;") + "STD_LOGIC;".Length;
        // A new line with the short form "in std_logic btn", which the following ";" turns into
        // "btn : in std_logic;".
        window.KeyTextInput("\n    in std_logic btn");
        window.KeyTextInput(";");
        Assert.Contains("\n    btn : in std_logic;", box.Text);
        window.Close();
        MainDock.RemoveTab(tab.CurrentFile);
    }

    [AvaloniaFact]
    public async Task SectionsOutlineFollowsTheFileAndJumps()
    {
        var root = await CreateProjectAsync("SectionsJob");
        var (window, tab) = await ShowAsync(Blink(root));
        // Selecting the tab points the shared Sections outline at this tab's file.
        tab.OnSelected();
        Assert.Same(tab.CurrentFile, MainDock.Sections.CurrentFile);
        // The outline fills asynchronously after analysis, so the test waits until it has entries.
        await WaitAsync(() => MainDock.Sections.CurrentFile!.Sections.Count > 0);
        // Both Assert.Single calls require exactly one top-level section (Main) that holds exactly
        // one Process.
        var main = Assert.Single(MainDock.Sections.CurrentFile!.Sections);
        var process = Assert.Single(main.Sections);
        Assert.Equal("Process", process.Header);

        MainDock.Sections.SelectedItem = process;
        await WaitAsync(() => tab.Editor!.CodeBox.CaretOffset != 0);
        Assert.Equal(8, tab.Editor!.CodeBox.TextArea.Caret.Line);

        // A new section shows in the outline after the text is analyzed again.
        tab.CurrentDocument.Insert(Vhdp.IndexOf("    led <="), "    Process ()\n    {\n    }\n");
        // The new Process is inserted before "led <=" and inside Main's braces, so Main's child
        // count should grow from 1 to 2 once the file has been analyzed again.
        await WaitAsync(() => MainDock.Sections.CurrentFile!.Sections.FirstOrDefault()?.Sections.Count == 2);
        Assert.Equal(2, MainDock.Sections.CurrentFile!.Sections[0].Sections.Count);
        window.Close();
        MainDock.RemoveTab(tab.CurrentFile);
    }

    [AvaloniaFact]
    public async Task SearchInAllFilesListsHitsAndOpensThem()
    {
        var root = await CreateProjectAsync("SearchJob");
        // SearchList is shared across every project loaded in this process, so hits are filtered
        // by Project before they are checked.
        var search = MainDock.SearchList;
        search.WholeWords = true;
        search.Search("STATE");
        await WaitAsync(() => !search.IsSearching && search.Items.Count > 0);
        var hits = search.Items.Where(x => x.Project == root).ToList();
        Assert.Equal(new[] { 6, 10, 10, 12 }, hits.Select(x => x.Line));
        // The description splits the hit line around the match; the text before it is "SIGNAL "
        // without the line's leading spaces.
        Assert.Equal("SIGNAL ", hits[0].DescriptionStart);
        Assert.Equal("state", hits[0].DescriptionMatch);

        // With case sensitivity on, the uppercase query matches nothing in this project.
        search.CaseSensitive = true;
        search.Search("STATE");
        await WaitAsync(() => !search.IsSearching);
        Assert.DoesNotContain(search.Items, x => x.Project == root);

        var view = new SearchListView { DataContext = search };
        var window = new Window { Content = view };
        window.Show();
        search.CaseSensitive = false;
        search.Search("NOT state");
        await WaitAsync(() => !search.IsSearching && search.Items.Any(x => x.Project == root));
        // The first hit in this project is selected in the grid, and GoToSearchResultAsync is
        // called after that.
        view.FindControl<DataGrid>("SearchList")!.SelectedItem = search.Items.First(x => x.Project == root);
        try
        {
            await view.GoToSearchResultAsync();
        }
        catch (NullReferenceException)
        {
            // the test has no main window to bring forward
        }
        // Going to the hit opened Blink.vhdp as a tab, which is then shown in a separate window in
        // the same way ShowAsync does.
        var tab = MainDock.OpenDocuments[Blink(root)];
        MainDock.DocumentDock.ActiveDockable = MainDock.Welcome;
        Dispatcher.UIThread.RunJobs();
        var content = new Window { Content = new EditView { DataContext = tab } };
        content.Show();
        // The editor is created asynchronously, and once it is ready the matched "NOT state"
        // should be selected.
        await WaitAsync(() => tab.Editor?.CodeBox.SelectedText == "NOT state");
        Assert.Equal("NOT state", tab.Editor!.CodeBox.SelectedText);
        window.Close();
        content.Close();
        MainDock.RemoveTab(tab.CurrentFile);

        // Escape in a search list that is only part of a window leaves that window open.
        var docked = new SearchListView { DataContext = search };
        var host = new Window { Content = new Border { Child = docked } };
        host.Show();
        // Focus must reach the search box before Escape is sent, so the key goes to the list.
        await WaitAsync(() => docked.FindControl<SearchBox>("Search")!.TextBox.IsFocused);
        host.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.True(host.IsVisible);
        host.Close();
    }

    [AvaloniaFact]
    public async Task CtrlTabSwitchesTabsAndTheCurrentEditor()
    {
        var root = await CreateProjectAsync("TabJob");
        var first = await MainDock.AddTabAsync(Blink(root));
        var second = await MainDock.AddTabAsync((ProjectFile)root.Search(Path.Combine(root.FolderPath, "counter.vhd"), true)!);
        // The tab added last becomes the active one.
        Assert.Same(second, MainDock.DocumentDock.ActiveDockable);
        var window = new MainWindow { DataContext = Global.MainWindowViewModel };
        window.Show();
        window.KeyPressQwerty(PhysicalKey.Tab, RawInputModifiers.Control);
        // The visible tab after second in dock order, wrapping to index 0 when second is the last
        // one.
        var next = MainDock.DocumentDock.VisibleDockables![(MainDock.DocumentDock.VisibleDockables.IndexOf(second) + 1) % MainDock.DocumentDock.VisibleDockables.Count];
        Assert.Same(next, MainDock.DocumentDock.ActiveDockable);
        // Ctrl+Shift+Tab steps back to second, and the main window's CurrentEditor follows the
        // active tab.
        window.KeyPressQwerty(PhysicalKey.Tab, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Same(second, MainDock.DocumentDock.ActiveDockable);
        Assert.Same(second, Global.MainWindowViewModel.CurrentEditor);
        // Ctrl+S saves from the start, before the File menu was ever opened.
        second.CurrentDocument!.Insert(0, "-- saved\n");
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        // The save started by the key is not awaited, so the test gives it 200 ms before reading
        // the file.
        await Task.Delay(200);
        Assert.StartsWith("-- saved", File.ReadAllText(second.CurrentFile.FullPath));
        window.Close();
        MainDock.RemoveTab(first.CurrentFile);
        MainDock.RemoveTab(second.CurrentFile);
    }

    [AvaloniaFact]
    public async Task VhdlServerStandInUnderlinesHoversAndFolds()
    {
        var root = await CreateProjectAsync("VhdlServerJob");
        var file = (ProjectFile)root.Search(Path.Combine(root.FolderPath, "counter.vhd"), true)!;
        // The file is rewritten before its tab opens so that the server receives this text. In it,
        // 'unused' is declared but never read, while cnt is read.
        File.WriteAllText(file.FullPath, "entity counter is\nend counter;\narchitecture rtl of counter is\n  signal cnt : integer;\n  signal unused : bit;\nbegin\n  cnt <= cnt + 1;\nend rtl;\n");
        // The server executable is resolved five folders up from the test output folder.
        Global.Options.VhdlLspPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/lsp-standin/hdl-lsp"));
        Global.Options.VhdlLspActivated = true;
        var (window, tab) = await ShowAsync(file);
        Assert.IsType<GenericTypeAssistanceLsp>(tab.Editor);
        Assert.Equal("VHDL", tab.Editor!.CodeBox.SyntaxHighlighting?.Name);
        // Diagnostics and folds come from the server asynchronously, so the test waits for both.
        await WaitAsync(() => file.Diagnostics.Any() && ((TypeAssistance)tab.Editor!).FoldingManager!.AllFoldings.Any());
        var diagnostic = Assert.Single(file.Diagnostics);
        Assert.Equal("Signal 'unused' is never used", diagnostic!.Message);
        // Server line numbers start at zero, so 4 is the fifth line, "  signal unused : bit;".
        Assert.Equal(4, diagnostic.Range.Start.Line);
        Assert.Equal(2, ((TypeAssistance)tab.Editor).FoldingManager!.AllFoldings.Count()); // entity, architecture

        var service = LanguageServiceManager.GetLanguageService(FileType.Vhdl, root)!;
        // Position 6:3 is counted from zero, which places it inside the first cnt of "  cnt <= cnt
        // + 1;".
        Assert.Equal("signal cnt : integer;", await service.HoverAsync(file, 6, 3));

        // An edit reaches the server: the signal is used now, the warning goes.
        tab.CurrentDocument.Insert(tab.CurrentDocument.Text.IndexOf("end rtl"), "  cnt <= unused;\n");
        await WaitAsync(() => !file.Diagnostics.Any());
        Assert.Empty(file.Diagnostics);
        window.Close();
        MainDock.RemoveTab(file);
        // Removes this project from the language service manager, as the other server tests do
        // before they finish.
        LanguageServiceManager.RemoveProject(root);
    }

    [AvaloniaFact]
    public async Task VerilogServerSetOnTheSettingsPageServesVerilogAndSystemVerilogFiles()
    {
        var root = await CreateProjectAsync("VerilogServerJob");
        Global.Options.VerilogLspPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/lsp-standin/hdl-lsp"));
        Global.Options.VerilogLspActivated = true;
        // Both extensions are served through the Verilog server set just above, so each file type
        // should return a working service.
        foreach (var (name, type) in new[] { ("top.v", FileType.Verilog), ("top.sv", FileType.Systemverilog) })
        {
            File.WriteAllText(Path.Combine(root.FolderPath, name), "module top(input clk, output reg q);\n  always @(posedge clk) begin\n    q <= ~q;\n  end\nendmodule\n");
            var file = (ProjectFile)root.AddFile(name, false)!;
            var (window, tab) = await ShowAsync(file);
            await WaitAsync(() => ((TypeAssistance)tab.Editor!).FoldingManager!.AllFoldings.Any());
            Assert.NotEmpty(((TypeAssistance)tab.Editor!).FoldingManager!.AllFoldings);
            var service = LanguageServiceManager.GetLanguageService(type, root)!;
            // Position 2:4, counted from zero, is the q in "    q <= ~q;", and the hover shows q's
            // port declaration.
            Assert.Contains("output reg q", await service.HoverAsync(file, 2, 4));
            window.Close();
            MainDock.RemoveTab(file);
        }
        LanguageServiceManager.RemoveProject(root);
    }

    [AvaloniaFact]
    public async Task CtrlKCommentsALineInTheCommentOfItsLanguage()
    {
        var root = await CreateProjectAsync("CommentJob");
        // Each pair is a file name and the line-comment prefix that Ctrl+K is expected to insert
        // for its language.
        foreach (var (name, comment) in new[] { ("counter.vhd", "--"), ("app.py", "#"), ("top.v", "//") })
        {
            File.WriteAllText(Path.Combine(root.FolderPath, name), "x\n");
            // counter.vhd is already in the project, so only the other two files are added.
            var file = (ProjectFile)(root.Search(Path.Combine(root.FolderPath, name), true) ?? root.AddFile(name, false))!;
            var (window, tab) = await ShowAsync(file);
            tab.Editor!.CodeBox.TextArea.Focus();
            // Ctrl+K puts the prefix directly in front of the caret's line, with no space, so
            // "x\n" becomes for example "--x\n".
            window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
            Assert.Equal(comment + "x\n", tab.CurrentDocument.Text);
            window.Close();
            MainDock.RemoveTab(file);
        }
        LanguageServiceManager.RemoveProject(root);
    }

    [AvaloniaFact]
    public async Task ClangdAndPylspAnswerForCppAndPython()
    {
        var root = await CreateProjectAsync("RealServersJob");
        // main.cpp uses an undeclared name, missing, which clangd is expected to report as an
        // error.
        File.WriteAllText(Path.Combine(root.FolderPath, "main.cpp"), "int add(int a,int b){return a+b;}\nint main() { int s = add(1, 2); return s + missing; }\n");
        File.WriteAllText(Path.Combine(root.FolderPath, "app.py"), "def blink(count):\n    \"\"\"Blink count times.\"\"\"\n    return count\n\n\nblink(3)\n");
        var cpp = (ProjectFile)root.AddFile("main.cpp", false)!;
        var py = (ProjectFile)root.AddFile("app.py", false)!;
        // These are real servers at fixed paths, so this test depends on clangd and pylsp being
        // installed there.
        Global.Options.CppLspPath = "/usr/bin/clangd";
        Global.Options.CppLspActivated = true;
        Global.Options.PythonLspPath = "/usr/bin/pylsp";
        Global.Options.PythonLspActivated = true;

        var (window, tab) = await ShowAsync(cpp);
        await WaitAsync(() => cpp.Diagnostics.Any(), 20000);
        Assert.Contains(cpp.Diagnostics, x => x!.Message.Contains("missing") && x.Severity == OmniSharp.Extensions.LanguageServer.Protocol.Models.DiagnosticSeverity.Error);
        var clangd = LanguageServiceManager.GetLanguageService(FileType.Cpp, root)!;
        // Position 1:22, counted from zero, is on "add" in main's call. The ?? "" turns a null
        // hover into a failed Contains rather than an exception.
        Assert.Contains("int add(int a, int b)", await clangd.HoverAsync(cpp, 1, 22) ?? "");
        // Formatting goes through clangd, and the edited text arrives later, so the test waits for
        // it.
        tab.AutoFormat();
        await WaitAsync(() => tab.CurrentDocument.Text.StartsWith("int add(int a, int b) { return a + b; }\n"));
        Assert.StartsWith("int add(int a, int b) { return a + b; }\n", tab.CurrentDocument.Text);
        window.Close();

        var (window2, tab2) = await ShowAsync(py);
        var pylsp = LanguageServiceManager.GetLanguageService(FileType.Python, root)!;
        // The hover is only tried once pylsp has the file open. It is retried up to 40 times
        // because it may return null while the server is still starting; position 5:1 is inside
        // "blink(3)".
        await WaitAsync(() => pylsp.IsOpen(py), 20000);
        string? hover = null;
        for (var i = 0; i < 40 && hover == null; i++) hover = await pylsp.HoverAsync(py, 5, 1);
        Assert.Contains("Blink count times.", hover);
        window2.Close();
        MainDock.RemoveTab(cpp);
        MainDock.RemoveTab(py);
        LanguageServiceManager.RemoveProject(root);
    }

    [AvaloniaFact]
    public async Task TomlListsTheProjectsVhdlFiles()
    {
        var root = await CreateProjectAsync("TomlJob");
        // The vhdl_ls.toml file is written into the project folder and lists the project's .vhd
        // files under the work library, but not the .vhdp file.
        LanguageService.VHDL.TomlCreator.RefreshToml(root);
        var toml = File.ReadAllText(Path.Combine(root.FolderPath, "vhdl_ls.toml"));
        Assert.StartsWith("[libraries]\nwork.files = [\n", toml);
        Assert.Contains("'" + Path.Combine(root.FolderPath, "counter.vhd") + "',", toml);
        Assert.DoesNotContain("Blink.vhdp", toml);
    }

    [Fact]
    public void ComparisonShowsChangedBlocksSideBySide()
    {
        var old = string.Join("\n", Enumerable.Range(1, 20).Select(x => "line " + x));
        var changed = old.Replace("line 3\n", "").Replace("line 15", "line fifteen");
        var sections = ComparisonViewModel.CreateSections(old, changed);
        Assert.Equal(2, sections.Count);
        Assert.Equal("Lines 1-6 → 1-5", sections[0].DiffSectionHeader);
        Assert.Contains(sections[0].LeftDiff, x => x.Text == "line 3" && x.Type == DiffPlex.DiffBuilder.Model.ChangeType.Deleted);
        Assert.Contains(sections[0].RightDiff, x => x.Number == null && x.Type == DiffPlex.DiffBuilder.Model.ChangeType.Imaginary);
        // "line fifteen" is number 14 on the right because the deletion above it moved every later
        // line up by one.
        Assert.Contains(sections[1].RightDiff, x => x.Text == "line fifteen" && x.Number == 14);
    }
}

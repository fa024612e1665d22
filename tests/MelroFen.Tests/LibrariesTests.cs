/*
 * Exercises the Libraries pane, source control, the package manager, activation and login through
 * the static MainDock and Global state, with each test running under the Avalonia headless
 * dispatcher. Libraries are new folders under the libraries directory that the pane picks up when
 * it reloads. Git tests build real LibGit2Sharp repositories in new folders and drive the source
 * control view model. Package tests serve a folder over a local FileServer and point the package
 * server option at it, and activation and login point their options at local servers. NewFolder,
 * NewActiveProjectAsync and WaitForAsync come in through the static using of ToolWindowsTests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using LibGit2Sharp;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models.PackageManager;
using MelroFen.Models.ProjectFiles;
using MelroFen.UpdateManager;
using MelroFen.ViewModels.Controls;
using MelroFen.ViewModels.DockViews;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Windows;
using StandInServers;
using Xunit;
using static MelroFen.Tests.ToolWindowsTests;

namespace MelroFen.Tests;

/// <summary>
/// Area L: the Libraries pane, source control, the package manager, activation and login.
/// </summary>
public class LibrariesTests
{
    /// <summary>
    /// Writes one file into a fresh library folder, reloads the default libraries and returns the
    /// entry for that folder; Single throws unless the reload lists it exactly once.
    /// </summary>
    private static async Task<ProjectFolder> NewLibraryAsync(string file, string text)
    {
        // The "N" Guid format has no hyphens, so the first six characters give a short, distinct
        // suffix and repeated runs do not collide.
        var library = Path.Combine(Global.LibrariesDirectory, "Lib" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(library);
        File.WriteAllText(Path.Combine(library, file), text);
        // The new folder only appears in the pane after this reload, so the lookup must come after
        // it.
        await MainDock.Libraries.LoadDefaultLibsAsync();
        return MainDock.Libraries.ProjectEntries.OfType<ProjectFolder>().Single(x => x.FullPath == library);
    }

    /// <summary>
    /// Selects the entry, or nothing when it is null, asks the pane for its context menu and
    /// returns the single item with that header, so the menu matches the selection just set.
    /// </summary>
    private static MenuItemViewModel MenuItem(ProjectEntry? entry, string header)
    {
        // Clearing first stops an earlier selection from carrying over into this menu.
        MainDock.Libraries.SelectedItems.Clear();
        if (entry != null) MainDock.Libraries.SelectedItems.Add(entry);
        MainDock.Libraries.SelectedItem = entry;
        MainDock.Libraries.RequestContextMenu();
        return MainDock.Libraries.ContextMenu!.ItemsSource!.OfType<MenuItemViewModel>().Single(x => x.Header == header);
    }

    [AvaloniaFact]
    public async Task LibrariesAreListedAddedSharedAndPreviewed()
    {
        var library = await NewLibraryAsync("Blink.vhdp", "Component Blink ( led : OUT STD_LOGIC; ) { }");
        var file = (ProjectFile)library.Items.Single();
        Assert.True(library.IsExpanded);
        // With nothing selected, this menu item targets the libraries root itself.
        Assert.Equal(Global.LibrariesDirectory, MenuItem(null, "Open library folder").CommandParameter);

        var folder = NewFolder();
        var project = await NewActiveProjectAsync(folder);
        // Adding a library file to the active project copies it under Libraries and registers it
        // in the project tree.
        await MainDock.Libraries.AddSelectionAsync(file);
        Assert.True(File.Exists(Path.Combine(folder, "Libraries", "Blink.vhdp")));
        Assert.NotNull(project.Search(Path.Combine("Libraries", "Blink.vhdp")));

        // The shared variant is checked by the library file's own path appearing among the
        // project's references.
        await MainDock.Libraries.AddSelectionSharedAsync(file);
        Assert.Contains(file.FullPath, project.ReferencePaths);

        // The software menu item is only checked once SoftwareStartPath is set, and the copy then
        // lands in that path's lib subfolder, here Software/app/lib/Blink.vhdp.
        project.Properties.SoftwareStartPath = "Software/app";
        Assert.True(MenuItem(file, "Add to active NIOS software project").Enabled);
        await MainDock.Libraries.AddSelectionSoftwareAsync(file);
        Assert.True(File.Exists(Path.Combine(folder, "Software", "app", "lib", "Blink.vhdp")));

        // The preview opens asynchronously, so the test polls until a read-only tab exists for the
        // file before it checks the PREVIEW_ title.
        MenuItem(file, "Preview library").Command!.Execute(file);
        await WaitForAsync(() => MainDock.OpenDocuments.TryGetValue(file, out var t) && t.IsReadOnly);
        var tab = MainDock.OpenDocuments[file];
        Assert.Equal("PREVIEW_Blink.vhdp", tab.Title);
        Assert.True(tab.IsReadOnly);
    }

    /// <summary>
    /// A repository in a new folder with a top.vhdp and a committer, and the remote as origin if one is given.
    /// </summary>
    private static string NewRepository(string? remote = null)
    {
        var folder = NewFolder();
        // Init must run before the Repository is opened. The file is left untracked so that each
        // test stages it itself.
        Repository.Init(folder);
        File.WriteAllText(Path.Combine(folder, "top.vhdp"), "Main ()\n{\n}\n");
        using var repo = new Repository(folder);
        // A committer identity in the repository config lets commits be signed without any global
        // git settings.
        repo.Config.Set("user.name", "Tester");
        repo.Config.Set("user.email", "tester@localhost");
        if (remote != null) repo.Network.Remotes.Add("origin", remote);
        return folder;
    }

    /// <summary>
    /// Walks one file through the full change cycle in order: untracked, staged, committed,
    /// branched, edited, compared and discarded.
    /// </summary>
    [AvaloniaFact]
    public async Task GitChangesStageCommitBranchCompareAndDiscard()
    {
        var folder = NewRepository();
        var project = await NewActiveProjectAsync(folder);
        project.AddFile("top.vhdp");
        var git = MainDock.SourceControl;
        // RefreshAsync must run before the view model is read. The repository path is compared
        // with a trailing separator, which is why "/" is appended before GetFullPath.
        await git.RefreshAsync();
        Assert.Equal(Path.GetFullPath(folder + "/"), git.RepositoryPath);
        // The untracked file shows as NewInWorkdir both in the change list and on the project
        // entry's GitChangeStatus.
        Assert.Contains(git.Changes, x => x.Status.FilePath == "top.vhdp" && x.Status.State == FileStatus.NewInWorkdir);
        Assert.Equal(FileStatus.NewInWorkdir, project.Search("top.vhdp")!.GitChangeStatus);

        await git.StageAllAsync();
        Assert.Contains(git.StagedChanges, x => x.Status.FilePath == "top.vhdp");
        git.CommitMessage = "first";
        // The commit empties the staged list and drops the file from the changes, and the project
        // entry returns to Unaltered.
        await git.CommitAsync();
        Assert.Empty(git.StagedChanges);
        Assert.DoesNotContain(git.Changes, x => x.Status.FilePath == "top.vhdp");
        Assert.Equal(FileStatus.Unaltered, project.Search("top.vhdp")!.GitChangeStatus);
        Assert.Equal(git.HeadBranch, Global.MainWindowViewModel.HeadBranch.FriendlyName);

        // The new branch becomes head and the main window's branch menu marks it with a leading
        // bullet. Switching back picks whichever branch is not feature, so the default branch name
        // never matters.
        git.NewBranchName = "feature";
        await git.CreateBranchAsync();
        Assert.Equal("feature", git.HeadBranch);
        Assert.Equal(2, git.Branches.Count);
        Assert.Contains(Global.MainWindowViewModel.AvailableBranchesMenu, x => x.Header == "● feature");
        await git.SwitchBranchAsync(git.Branches.First(x => x != "feature"));
        Assert.NotEqual("feature", git.HeadBranch);

        var path = Path.Combine(folder, "top.vhdp");
        // Editing the committed file must give exactly one ModifiedInWorkdir change after a
        // refresh.
        File.WriteAllText(path, "Main ()\n{\n  -- changed\n}\n");
        await git.RefreshAsync();
        var change = Assert.Single(git.Changes);
        Assert.Equal(FileStatus.ModifiedInWorkdir, change.Status.State);
        // The comparison is keyed by full path and becomes the active document, and the added line
        // shows up in the right-hand side of the diff.
        git.CompareChange(change);
        var comparison = MainDock.OpenComparisons[path];
        Assert.Same(comparison, MainDock.DocumentDock.ActiveDockable);
        Assert.Contains(comparison.DiffSections.SelectMany(x => x.RightDiff), x => x.Text.Contains("-- changed"));

        // Discarding restores the committed text and leaves no changes.
        await git.DiscardChangeAsync(change);
        Assert.Equal("Main ()\n{\n}\n", File.ReadAllText(path));
        Assert.Empty(git.Changes);
    }

    [AvaloniaFact]
    public async Task GitPushesToAndPullsFromItsRemote()
    {
        var remote = NewFolder();
        // A bare repository serves as the remote because git refuses pushes to a branch that is
        // checked out in a working tree.
        Repository.Init(remote, true);
        var folder = NewRepository(remote);
        await NewActiveProjectAsync(folder);
        var git = MainDock.SourceControl;
        await git.RefreshAsync();
        await git.StageAllAsync();
        git.CommitMessage = "first";
        await git.CommitAsync();
        await git.PushAsync();
        using (var bare = new Repository(remote))
            Assert.Equal("first", bare.Head.Tip.MessageShort);

        // Another clone pushes a commit; fetch counts it and pull brings it in.
        var other = Repository.Clone(remote, NewFolder());
        // A second clone commits and pushes with its own signature, independently of the view
        // model.
        using (var repo = new Repository(other))
        {
            File.WriteAllText(Path.Combine(repo.Info.WorkingDirectory, "second.vhdp"), "");
            Commands.Stage(repo, "second.vhdp");
            var me = new Signature("Other", "other@localhost", DateTimeOffset.Now);
            repo.Commit("second", me, me);
            repo.Network.Push(repo.Head);
        }
        // Fetch only counts incoming commits into PullCommits. The file arrives only with
        // PullAsync, which brings the count back to zero.
        await git.FetchAsync();
        Assert.Equal(1, git.PullCommits);
        await git.PullAsync();
        Assert.Equal(0, git.PullCommits);
        Assert.True(File.Exists(Path.Combine(folder, "second.vhdp")));
    }

    /// <summary>
    /// Two packages are listed, hello with the given versions spliced into its array and other with
    /// none, so a search can narrow the list from two to one.
    /// </summary>
    private static string NewPackageServerFolder(string versions)
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "packages.json"),
            "[{\"packageName\":\"hello\",\"name\":\"Hello tool\",\"description\":\"prints hello\",\"license\":\"MIT\",\"versions\":[" + versions + "]}," +
            "{\"packageName\":\"other\",\"name\":\"Other\",\"description\":\"something else\",\"versions\":[]}]");
        return folder;
    }

    /// <summary>
    /// Version("1.0.0") yields version 1.0.0, file hello-1.0.0.zip and entry point bin/hello; the
    /// update test relies on this exact text to find it and extend it with Replace.
    /// </summary>
    private static string Version(string v) => "{\"version\":\"" + v + "\",\"file\":\"hello-" + v + ".zip\",\"entryPoint\":\"bin/hello\"}";

    /// <summary>
    /// Each version's bin/hello holds "echo" plus the version, so the installed content shows which
    /// version arrived. A positive junkBytes adds a random file of that size.
    /// </summary>
    private static void AddVersion(string server, string v, int junkBytes = 0)
    {
        Directory.CreateDirectory(Path.Combine(server, "hello-" + v, "bin"));
        File.WriteAllText(Path.Combine(server, "hello-" + v, "bin", "hello"), "echo " + v);
        if (junkBytes > 0) File.WriteAllBytes(Path.Combine(server, "hello-" + v, "junk"), Enumerable.Range(0, junkBytes).Select(i => (byte)Random.Shared.Next()).ToArray());
    }

    [AvaloniaFact]
    public async Task PackagesAreListedInstalledAndUpdated()
    {
        var server = NewPackageServerFolder(Version("1.0.0"));
        AddVersion(server, "1.0.0");
        using var http = new FileServer(18821, server).Start();
        Global.Options.PackageServerUrl = http.Url;
        // Deleting the package database makes every package start out as not installed.
        if (File.Exists(FilePackage.DatabasePath)) File.Delete(FilePackage.DatabasePath);

        var window = new PackageManagerWindow();
        // The same view model is set as the global instance and as the DataContext. Loading runs
        // in the background, so the test waits until both packages are listed.
        var vm = Global.PackageManagerViewModel = new PackageManagerViewModel();
        window.DataContext = vm;
        window.Show();
        await WaitForAsync(() => vm.Packages.Count == 2);
        vm.SearchText = "hello";
        vm.OnSearch();
        var hello = (FilePackage)Assert.Single(vm.Packages);
        Assert.Equal(PackageState.NotInstalled, hello.State);
        Assert.Equal("Install", Assert.Single(hello.Buttons).Header);

        // The Install command runs in the background, so the test polls for Installed before
        // reading the unpacked entry point.
        hello.Buttons[0].Command.Execute(null);
        await WaitForAsync(() => hello.State == PackageState.Installed);
        var installed = Path.Combine(Global.PackagesDirectory, "hello", "bin", "hello");
        Assert.Equal("echo 1.0.0", File.ReadAllText(installed));
        Assert.Equal("1.0.0", hello.InstalledVersion);
        Assert.Equal("bin/hello", hello.EntryPoint);

        // Adding 1.1.0 after 1.0.0 and reloading makes the package UpdateAvailable. InstallAsync
        // then replaces the files and leaves a single record at 1.1.0.
        File.WriteAllText(Path.Combine(server, "packages.json"), File.ReadAllText(Path.Combine(server, "packages.json")).Replace(Version("1.0.0"), Version("1.0.0") + "," + Version("1.1.0")));
        AddVersion(server, "1.1.0");
        await vm.LoadAsync();
        hello = (FilePackage)vm.Packages.Single();
        Assert.Equal(PackageState.UpdateAvailable, hello.State);
        Assert.Equal(new[] { "Update", "Remove" }, hello.Buttons.Select(x => x.Header));
        await hello.InstallAsync();
        Assert.Equal("echo 1.1.0", File.ReadAllText(installed));
        Assert.Equal(PackageState.Installed, hello.State);
        Assert.Equal("1.1.0", Assert.Single(FilePackage.LoadRecords()).Version);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CancelledInstallLeavesNothingInstalled()
    {
        var server = NewPackageServerFolder(Version("2.0.0"));
        // Eight million random bytes make the download large enough that progress is reported
        // before it ends.
        AddVersion(server, "2.0.0", 8_000_000);
        using var http = new FileServer(18822, server).Start();
        Global.Options.PackageServerUrl = http.Url;
        if (File.Exists(FilePackage.DatabasePath)) File.Delete(FilePackage.DatabasePath);
        var vm = new PackageManagerViewModel();
        await WaitForAsync(() => vm.Packages.Count == 2);
        var hello = (FilePackage)vm.Packages.First(x => x.Name == "Hello tool");
        // Cancels on the first progress report above zero, which stops the install part way
        // through.
        hello.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PackageBase.Progress) && hello.Progress > 0) hello.Cancel();
        };
        await hello.InstallAsync();
        // After cancelling there must be no state, version or record left, and the entry point
        // must not hold the 2.0.0 content.
        Assert.Equal(PackageState.NotInstalled, hello.State);
        Assert.Null(hello.InstalledVersion);
        Assert.Empty(FilePackage.LoadRecords());
        Assert.False(File.Exists(Path.Combine(Global.PackagesDirectory, "hello", "bin", "hello")) && File.ReadAllText(Path.Combine(Global.PackagesDirectory, "hello", "bin", "hello")) == "echo 2.0.0");
    }

    [AvaloniaFact]
    public async Task ActivationIsSentAndRefused()
    {
        using var licence = new LicenseServer(18831);
        licence.Start();
        Global.Options.LicenseServerUrl = licence.Url;
        var window = new ActivateWindow();
        window.Show();
        var vm = (ActivateWindowViewModel)window.DataContext!;
        vm.LicenseKey = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-FFFFF";
        await vm.ActivateAsync(window);
        // One activation must reach the licence server exactly once. The refusal is shown in
        // MessageText and the window stays open.
        Assert.Equal(1, licence.Requests);
        Assert.Equal("Activation refused: This licence key is not valid.", window.FindControl<TextBlock>("MessageText")!.Text);
        Assert.True(window.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task LoginRefusesAWrongAccountAndAcceptsTheRightOne()
    {
        // The account server accepts one e-mail and password pair, and the sign-in path is
        // appended to its URL.
        using var account = new AccountServer(18832, "dev@melrofen.test", "secret").Start();
        Global.Options.AccountServerUrl = account.Url + "sign-in";
        var window = new LoginWindow();
        window.Show();
        var vm = (LoginWindowViewModel)window.DataContext!;
        vm.Email = "dev@melrofen.test";
        vm.Password = "wrong";
        await vm.LoginAsync(window);
        // A wrong password shows an error and keeps the window open. The right one sets the static
        // SignedInAccount and hides the window.
        Assert.Equal("Wrong e-mail or password", window.FindControl<TextBlock>("MessageText")!.Text);
        Assert.True(window.IsVisible);
        vm.Password = "secret";
        await vm.LoginAsync(window);
        Assert.Equal("dev@melrofen.test", LoginWindowViewModel.SignedInAccount);
        Assert.False(window.IsVisible);
    }
}

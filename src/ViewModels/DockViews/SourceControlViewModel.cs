/*
 * Finds the git repository that contains the active project's folder and mirrors its status in
 * several places: the Changes and StagedChanges lists, each project entry's GitChangeStatus, and
 * the main window's branch menu. Git reads and commands go through RunAsync. RunAsync holds the
 * _busy semaphore, opens a fresh Repository on a worker thread, and turns exceptions into an error
 * message plus a default result. Each command awaits its RunAsync and then RefreshAsync, which
 * rereads the status and recomputes open HEAD-versus-working comparisons. GetUnmodifiedText reads
 * HEAD directly, outside the semaphore. A DispatcherTimer repeats FetchAsync while auto-fetch is
 * on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Dock.Model.ReactiveUI.Controls;
using LibGit2Sharp;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.Controls;

namespace MelroFen.ViewModels.DockViews;

/// <summary>
/// The Source Control pane: the git repository that holds the active project, its changes
/// (staged and not), commit, branches, fetch/pull/push. One git operation runs at a time.
/// </summary>
public class SourceControlViewModel : Tool
{
    /// <summary>
    /// With a single slot, this semaphore lets only one git operation run at a time; RunAsync holds
    /// it for the whole operation.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    private string? _repositoryPath;
    private string _commitMessage = "";
    private string? _headBranch;
    private string _newBranchName = "";
    private string? _selectedBranch;
    /// <summary>
    /// PullCommits is how far the upstream is ahead of the head, and PushCommits how far the head
    /// is ahead of the upstream; both are 0 without an upstream.
    /// </summary>
    private int _pullCommits;
    private int _pushCommits;
    /// <summary>
    /// Created once by SetupAutoFetch and reconfigured on every refresh.
    /// </summary>
    private DispatcherTimer? _fetchTimer;

    public ObservableCollection<SourceControlModel> Changes { get; } = new();
    public ObservableCollection<SourceControlModel> StagedChanges { get; } = new();
    public ObservableCollection<string> Branches { get; } = new();

    /// <summary>
    /// Work tree of the repository, or null when the active project is in none.
    /// </summary>
    public string? RepositoryPath
    {
        get => _repositoryPath;
        private set => this.RaiseAndSetIfChanged(ref _repositoryPath, value);
    }

    public string CommitMessage
    {
        get => _commitMessage;
        set => this.RaiseAndSetIfChanged(ref _commitMessage, value);
    }

    public string? HeadBranch
    {
        get => _headBranch;
        private set => this.RaiseAndSetIfChanged(ref _headBranch, value);
    }

    public string? SelectedBranch
    {
        get => _selectedBranch;
        set => this.RaiseAndSetIfChanged(ref _selectedBranch, value);
    }

    public string NewBranchName
    {
        get => _newBranchName;
        set => this.RaiseAndSetIfChanged(ref _newBranchName, value);
    }

    public int PullCommits
    {
        get => _pullCommits;
        private set => this.RaiseAndSetIfChanged(ref _pullCommits, value);
    }

    public int PushCommits
    {
        get => _pushCommits;
        private set => this.RaiseAndSetIfChanged(ref _pushCommits, value);
    }

    /// <summary>
    /// Waits until no git operation runs (a branch switch rewrites many files at once).
    /// </summary>
    public async Task WaitUntilFreeAsync()
    {
        // Taking and releasing the slot at once returns as soon as the running operation finishes,
        // without holding up later ones.
        await _busy.WaitAsync();
        _busy.Release();
    }

    private async Task<T?> RunAsync<T>(Func<Repository, T> action, string failure)
    {
        // Without a repository this returns default (null, false or 0) and never takes the
        // semaphore.
        if (RepositoryPath == null) return default;
        await _busy.WaitAsync();
        try
        {
            // The path is read once the slot is taken, so the worker uses the repository that was
            // current at that moment.
            var path = RepositoryPath;
            return await Task.Run(() =>
            {
                // Each operation opens its own Repository and disposes it when the lambda ends, so
                // no handle is kept between operations.
                using var repo = new Repository(path);
                return action(repo);
            });
        }
        catch (Exception e)
        {
            // Failures are reported and become default, e.g. false for the bool overload, which
            // callers treat as "did not happen".
            Tools.ThrowError(failure + ": " + e.Message, e, true, false);
            return default;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// A void action maps to true on success, so callers can tell it from the false returned after
    /// an error or with no repository.
    /// </summary>
    private Task RunAsync(Action<Repository> action, string failure) =>
        RunAsync<bool>(repo => { action(repo); return true; }, failure);

    /// <summary>
    /// Reads the status of the active project's repository into the lists, the project tree and
    /// the main window.
    /// </summary>
    public async Task RefreshAsync()
    {
        var project = MainDock.ProjectFiles.ActiveProject;
        string? workDir = null;
        // Repository.Discover searches upward from the project folder for the git directory. The
        // repository is opened only to learn the work tree root, outside the semaphore.
        if (project != null && Repository.Discover(project.FolderPath) is { } git)
        {
            using var found = new Repository(git);
            workDir = found.Info.WorkingDirectory;
        }

        RepositoryPath = workDir;
        // The timer is reconfigured on every refresh, so changes to AutoFetch or its delay take
        // effect here.
        SetupAutoFetch();
        var status = await RunAsync(repo =>
        {
            // Untracked files are listed one by one, including those inside untracked folders;
            // ignored and unchanged entries are dropped.
            var entries = repo.RetrieveStatus(new StatusOptions { IncludeUntracked = true, RecurseUntrackedDirs = true })
                .Where(x => x.State != FileStatus.Ignored && x.State != FileStatus.Unaltered).ToList();
            var head = repo.Head;
            // AheadBy and BehindBy are null without an upstream, and 0 is used then. Only local
            // branch names are collected.
            return (entries, head, head.TrackingDetails.AheadBy ?? 0, head.TrackingDetails.BehindBy ?? 0,
                repo.Branches.Where(b => !b.IsRemote).Select(b => b.FriendlyName).ToList());
        }, "Reading the git status failed");

        Changes.Clear();
        StagedChanges.Clear();
        // Every project entry is reset to Unaltered before the new status is applied, so files
        // that became clean lose their old mark.
        if (project != null) ResetStatus(project);
        // A missing repository or a failed read (default tuple with null entries) clears the
        // branch information and the main window's menu.
        if (RepositoryPath == null || status.entries == null)
        {
            HeadBranch = null;
            PullCommits = PushCommits = 0;
            Branches.Clear();
            UpdateMainWindow(null);
            return;
        }

        foreach (var entry in status.entries)
        {
            var fullPath = Path.GetFullPath(Path.Combine(RepositoryPath, entry.FilePath));
            // A file outside the project tree gets no mark but is still listed, with a null file.
            var projectEntry = project!.Search(fullPath, true);
            if (projectEntry != null) projectEntry.GitChangeStatus = entry.State;
            var file = projectEntry as ProjectFile;
            // One entry can land in both lists. For example, a file that was staged and then
            // edited again is both ModifiedInIndex and ModifiedInWorkdir.
            if ((entry.State & (FileStatus.NewInIndex | FileStatus.ModifiedInIndex | FileStatus.DeletedFromIndex | FileStatus.RenamedInIndex | FileStatus.TypeChangeInIndex)) != 0)
                StagedChanges.Add(new SourceControlModel(entry, file));
            if ((entry.State & (FileStatus.NewInWorkdir | FileStatus.ModifiedInWorkdir | FileStatus.DeletedFromWorkdir | FileStatus.RenamedInWorkdir | FileStatus.TypeChangeInWorkdir | FileStatus.Conflicted)) != 0)
                Changes.Add(new SourceControlModel(entry, file));
        }

        HeadBranch = status.head.FriendlyName;
        PushCommits = status.Item3;
        PullCommits = status.Item4;
        Branches.Clear();
        foreach (var b in status.Item5) Branches.Add(b);
        // The selection is set back to the head on every refresh.
        SelectedBranch = HeadBranch;
        UpdateMainWindow(status.head);
        // Open comparisons are recomputed so they reflect the new HEAD and working text.
        foreach (var compared in MainDock.OpenComparisons.Keys.ToList()) Compare(compared);
    }

    private static void ResetStatus(ProjectEntry entry)
    {
        entry.GitChangeStatus = FileStatus.Unaltered;
        foreach (var item in entry.Items) ResetStatus(item);
    }

    private void UpdateMainWindow(Branch? head)
    {
        var main = Global.MainWindowViewModel;
        if (main == null) return;
        main.HeadBranch = head;
        main.PullCommits = PullCommits;
        main.PushCommits = PushCommits;
        main.AvailableBranchesMenu.Clear();
        // The head branch gets a bullet prefix; each item switches to its branch through
        // SwitchBranchAsync, with the name as the parameter.
        foreach (var branch in Branches)
            main.AvailableBranchesMenu.Add(new MenuItemViewModel
            {
                Header = branch == head?.FriendlyName ? "● " + branch : branch,
                Command = ReactiveCommand.CreateFromTask<string>(SwitchBranchAsync),
                CommandParameter = branch
            });
    }

    /// <summary>
    /// Git paths are relative to the work tree and use forward slashes, e.g. C:\repo\src\a.v
    /// becomes src/a.v.
    /// </summary>
    private string ToRelative(string fullPath) => Path.GetRelativePath(RepositoryPath!, fullPath).Replace('\\', '/');

    public async Task StageAsync(SourceControlModel change)
    {
        await RunAsync(repo => Commands.Stage(repo, change.Status.FilePath), "Stage failed");
        await RefreshAsync();
    }

    public async Task UnstageAsync(SourceControlModel change)
    {
        await RunAsync(repo => Commands.Unstage(repo, change.Status.FilePath), "Unstage failed");
        await RefreshAsync();
    }

    public async Task StageAllAsync()
    {
        // The "*" pathspec stages every change in the work tree.
        await RunAsync(repo => Commands.Stage(repo, "*"), "Stage failed");
        await RefreshAsync();
    }

    /// <summary>
    /// Commits the staged changes with CommitMessage, signed with the git configuration's user.
    /// </summary>
    public async Task CommitAsync()
    {
        // An empty or whitespace-only message stops before git is touched.
        if (string.IsNullOrWhiteSpace(CommitMessage))
        {
            Tools.ThrowError("Enter a commit message");
            return;
        }

        var done = await RunAsync(repo =>
        {
            // The name and email come from the git configuration; without them, a signature is
            // built from the OS user name at localhost.
            var signature = repo.Config.BuildSignature(DateTimeOffset.Now) ?? new Signature(Environment.UserName, Environment.UserName + "@localhost", DateTimeOffset.Now);
            repo.Commit(CommitMessage, signature, signature);
            return true;
        }, "Commit failed");
        // The message is kept after a failure, so the commit can be retried.
        if (done) CommitMessage = "";
        await RefreshAsync();
    }

    public async Task CreateBranchAsync()
    {
        var name = NewBranchName.Trim();
        // Whitespace-only names are ignored. The new branch starts at HEAD and is checked out at
        // once.
        if (name == "") return;
        await RunAsync(repo => Commands.Checkout(repo, repo.CreateBranch(name)), "Creating the branch failed");
        NewBranchName = "";
        await RefreshAsync();
    }

    public async Task SwitchBranchAsync(string name)
    {
        await RunAsync(repo => Commands.Checkout(repo, repo.Branches[name]), "Switching the branch failed");
        await RefreshAsync();
    }

    public async Task FetchAsync()
    {
        // The main window's git icon animates during the network operation. Since RunAsync never
        // throws, the animation is always switched off again.
        SetGitAnimation(true);
        await RunAsync(repo =>
        {
            // Every remote is fetched with its configured refspecs.
            foreach (var remote in repo.Network.Remotes)
                Commands.Fetch(repo, remote.Name, remote.FetchRefSpecs.Select(x => x.Specification), null, null);
        }, "Fetch failed");
        SetGitAnimation(false);
        await RefreshAsync();
    }

    public async Task PullAsync()
    {
        SetGitAnimation(true);
        await RunAsync(repo =>
        {
            var signature = repo.Config.BuildSignature(DateTimeOffset.Now) ?? new Signature(Environment.UserName, Environment.UserName + "@localhost", DateTimeOffset.Now);
            Commands.Pull(repo, signature, new PullOptions());
        }, "Pull failed");
        SetGitAnimation(false);
        await RefreshAsync();
    }

    public async Task PushAsync()
    {
        SetGitAnimation(true);
        await RunAsync(repo =>
        {
            var head = repo.Head;
            // A branch without an upstream is first set to track the same-named branch on the
            // first remote; with no remote at all, the push is attempted unchanged.
            if (head.TrackedBranch == null && repo.Network.Remotes.FirstOrDefault() is { } remote)
                head = repo.Branches.Update(head, b => b.Remote = remote.Name, b => b.UpstreamBranch = head.CanonicalName);
            repo.Network.Push(head);
        }, "Push failed");
        SetGitAnimation(false);
        await RefreshAsync();
    }

    private static void SetGitAnimation(bool on)
    {
        if (Global.MainWindowViewModel != null) Global.MainWindowViewModel.GitIconAnimation = on;
    }

    /// <summary>
    /// Fetches every AutoFetchDelay seconds while AutoFetch is on and a repository is open.
    /// </summary>
    private void SetupAutoFetch()
    {
        // The Tick handler is attached once; later calls only change the interval and the enabled
        // state.
        if (_fetchTimer == null)
        {
            _fetchTimer = new DispatcherTimer();
            _fetchTimer.Tick += async (_, _) =>
            {
                // Checked again on each tick, since the setting can change between refreshes.
                if (RepositoryPath != null && Global.Options.AutoFetch) await FetchAsync();
            };
        }

        _fetchTimer.Interval = TimeSpan.FromSeconds(Global.Options.AutoFetchDelay);
        _fetchTimer.IsEnabled = RepositoryPath != null && Global.Options.AutoFetch;
    }

    /// <summary>
    /// Text of the file as committed in HEAD ("" when it is not in HEAD).
    /// </summary>
    public string GetUnmodifiedText(string fullPath)
    {
        using var repo = new Repository(RepositoryPath!);
        // Returns "" when HEAD has no commit yet, the path is not in it, or the path is not a
        // file.
        return repo.Head.Tip?[ToRelative(fullPath)]?.Target is Blob blob ? blob.GetContentText() : "";
    }

    /// <summary>
    /// Builds or refreshes the comparison document of the file with its HEAD version.
    /// </summary>
    public void Compare(string fullPath)
    {
        if (RepositoryPath == null) return;
        // One comparison document per full path, kept in MainDock.OpenComparisons so RefreshAsync
        // can update it.
        if (!MainDock.OpenComparisons.TryGetValue(fullPath, out var document))
        {
            document = new ComparisonViewModel(fullPath, Path.GetFileName(fullPath) + " (HEAD ↔ working)");
            MainDock.OpenComparisons[fullPath] = document;
        }

        // A deleted working file compares as empty text.
        document.Compare(GetUnmodifiedText(fullPath), File.Exists(fullPath) ? File.ReadAllText(fullPath) : "");
    }

    public void CompareAndSwitch(string fullPath)
    {
        Compare(fullPath);
        // The document is shown only if Compare stored it, which it skips when there is no
        // repository.
        if (MainDock.OpenComparisons.TryGetValue(fullPath, out var document)) Global.Factory.ShowDockable(document);
    }

    private string FullPathOf(SourceControlModel change) => Path.GetFullPath(Path.Combine(RepositoryPath!, change.Status.FilePath));

    public void CompareChange(SourceControlModel change) => CompareAndSwitch(FullPathOf(change));

    public Task DiscardChangeAsync(SourceControlModel change) => DiscardAsync(FullPathOf(change));

    /// <summary>
    /// Puts the file back to its HEAD version.
    /// </summary>
    public async Task DiscardAsync(string fullPath)
    {
        if (RepositoryPath == null) return;
        var relative = ToRelative(fullPath);
        // A forced checkout of this single path from the head branch overwrites local edits
        // without asking.
        await RunAsync(repo => repo.CheckoutPaths(repo.Head.FriendlyName, new[] { relative }, new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force }), "Discarding the changes failed");
        await RefreshAsync();
    }
}

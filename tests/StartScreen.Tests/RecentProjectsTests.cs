/*
 * Tests for the recent projects list, built on real git repositories in a temporary folder. A bare
 * remote, two clones of it, a plain solution file and a missing path are written into the options
 * as recent entries, with the solution pinned. The tests load a StartScreenViewModel through
 * StartScreenViewModelTests.Create and check grouping and git details. They query MruItemMenu's
 * static state for each context command's visibility, text and enabled flag. They run commands
 * through ExecuteAsync to check the effects on git, the options and the reported errors. Git and
 * CreateRepository come from the statically imported GitWorktreeTests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using StartScreen.Commands;
using StartScreen.Models;
using StartScreen.Models.DevHub;
using StartScreen.Services;
using StartScreen.ToolWindows;
using Xunit;
using static StartScreen.Tests.GitWorktreeTests;

namespace StartScreen.Tests
{
    public class RecentProjectsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own context, folder
        /// and options.
        /// </summary>
        private readonly JoinableTaskContext _context = new JoinableTaskContext();
        private readonly TempFolder _folder = new TempFolder();
        /// <summary>
        /// The first clone, the second clone, the solution file and a folder that is never created.
        /// </summary>
        private readonly string _work, _other, _solution, _missing;
        private readonly Options _options = new Options();

        /// <summary>A clone of a local bare remote, a second clone that pushes to it, a plain solution and a missing folder.</summary>
        public RecentProjectsTests()
        {
            // The bare remote gives both clones a shared origin, so a push from one shows up as
            // incoming commits in the other.
            var remote = Path.Combine(_folder.Path, "remote.git");
            Directory.CreateDirectory(remote);
            Git(remote, "init --bare");
            var seed = CreateRepository(_folder.Path, "seed");
            // Pushing main from the seed lets both clones start on main, tracking origin/main.
            Git(seed, "push \"" + remote + "\" main");
            Git(_folder.Path, "clone \"" + remote + "\" work");
            Git(_folder.Path, "clone \"" + remote + "\" other");
            _work = Path.Combine(_folder.Path, "work");
            _other = Path.Combine(_folder.Path, "other");
            _solution = _folder.Write(Path.Combine("plain", "App.sln"), "");
            _missing = Path.Combine(_folder.Path, "gone");
            // The entries are dated now, three days back and forty days back. The missing folder
            // is never created, so it loads as not existing.
            var now = DateTime.UtcNow;
            _options.ExtendedMruItems = RecentProjectsStore.Write(new[]
            {
                new RecentProjectsStore.Entry { Path = _work, Type = MruItemType.Folder, LastOpenedUtc = now },
                new RecentProjectsStore.Entry { Path = _solution, Type = MruItemType.Solution, LastOpenedUtc = now.AddDays(-3) },
                new RecentProjectsStore.Entry { Path = _missing, Type = MruItemType.Folder, LastOpenedUtc = now.AddDays(-40) },
            });
            // Pinning the solution moves it out of its date group into the Pinned group.
            _options.PinnedItems = _solution;
        }

        /// <summary>
        /// Deleting the temporary folder removes the repositories with it.
        /// </summary>
        public void Dispose() => _folder.Dispose();

        /// <summary>
        /// Single throws when the path is absent or listed twice, so each lookup also checks that
        /// the list holds exactly one entry for it.
        /// </summary>
        private MruItem Item(StartScreenViewModel viewModel, string path) => viewModel.RecentItems.Single(item => item.Path == path);

        /// <summary>
        /// Builds a detached command with the given id. MruItemMenu.Update then sets its
        /// visibility, text and enabled state from MruItemMenu.Current.
        /// </summary>
        private static OleMenuCommand Query(int id)
        {
            var command = new OleMenuCommand((sender, e) => { }, new CommandID(PackageGuids.StartScreen, id));
            MruItemMenu.Update(command, id);
            return command;
        }

        /// <summary>
        /// Adds a linked worktree one commit ahead, then loads the view model. It checks the
        /// groups, branch text with the ahead count, the remote shared with the main repository,
        /// and existence. It then checks that a separately loaded metadata cache restores git
        /// details for a matching path and type.
        /// </summary>
        [Fact]
        public void Load_GroupsPinsAndReadsGitDetailsThroughTheMetadataCache()
        {
            var linked = Path.Combine(_folder.Path, "linked");
            // New branch from origin/main. The empty commit puts it one commit ahead, which
            // GitText shows as an up arrow followed by 1.
            Git(_work, "worktree add -b linked \"" + linked + "\" origin/main");
            Git(linked, "commit --allow-empty -m ahead");
            RecentProjectsStore.Add(_options, linked, DateTime.UtcNow);
            var viewModel = StartScreenViewModelTests.Create(_context, _options, folder: _folder.Path);
            _context.Factory.Run(viewModel.LoadAsync);

            Assert.Equal(new[] { "Pinned", "Today", "Older" }, viewModel.RecentGroups.Select(group => group.GroupName));
            Assert.Equal("App", viewModel.RecentGroups[0].Items.Single().Name);
            var work = Item(viewModel, _work);
            Assert.Equal("main", work.GitText);
            Assert.EndsWith("remote.git", work.RemoteUrl);
            Assert.True(work.Exists && work.HasGitBranch && !work.IsDetachedHead);
            // The linked worktree reports the same remote as its main repository.
            Assert.Equal("linked \u21911", Item(viewModel, linked).GitText);
            Assert.Equal(work.RemoteUrl, Item(viewModel, linked).RemoteUrl);
            Assert.False(Item(viewModel, _missing).Exists);
            // The solution is not in a repository, so it has no git text.
            Assert.Null(Item(viewModel, _solution).GitText);

            // A fresh cache reads back the file the view model wrote during load.
            var cache = new MruMetadataCache(Path.Combine(_folder.Path, "mru-metadata.json"));
            _context.Factory.Run(() => cache.LoadAsync(CancellationToken.None));
            var restored = new MruItem { Path = _work, Type = MruItemType.Folder };
            // A matching path with a different item type still counts as stale.
            Assert.True(cache.IsStale(new MruItem { Path = _work, Type = MruItemType.Project }));
            Assert.False(cache.IsStale(restored));
            cache.Apply(new[] { restored });
            Assert.Equal(work.HeadCommitId, restored.HeadCommitId);
            Assert.Equal("main", restored.GitBranch);

            // With a detached head, the folder is still read as a git repository.
            Git(_work, "checkout --detach");
            Assert.True(GitStatusReader.Read(_work).IsGitRepository);
        }

        /// <summary>
        /// With no current menu, nothing shows. Single-item commands hide for multi-item
        /// selections, and tag texts count the selection. A running fetch disables both pull and
        /// fetch and changes the fetch text.
        /// </summary>
        [Fact]
        public void Update_FollowsTheSelectionTheWorktreesAndTheRunningGitCommands()
        {
            // Current is static, so it is cleared first to drop any state left by another test.
            MruItemMenu.Current = null;
            Assert.False(Query(PackageIds.MruOpen).Visible || Query(PackageIds.MruAddTags).Visible);
            var work = new MruItem { Path = _work, Type = MruItemType.Folder };
            work.SetLocalDetails(new GitStatus { BranchName = "main" }, exists: true);
            var tagged = new MruItem { Path = _solution, Tags = new[] { "api" } };
            tagged.SetLocalDetails(null, exists: false);
            // A NUL-separated worktree listing for a repository at /r: the main worktree on main
            // and a prunable worktree on branch old.
            var worktrees = GitWorktreeService.Parse("worktree /r\0branch refs/heads/main\0\0worktree /w\0branch refs/heads/old\0prunable gone\0\0", "/r");
            MruItemMenu.Current = new MruItemMenu { Item = work, Selection = new[] { work }, Worktrees = worktrees };

            Assert.True(Query(PackageIds.MruOpen).Visible && Query(PackageIds.MruWorktreesMenu).Visible && Query(PackageIds.MruPruneWorktrees).Visible && Query(PackageIds.MruNewChat).Enabled);
            // Delete chats stays hidden because the item has no chat sessions. Remove tags is
            // disabled because no selected item has tags.
            Assert.False(Query(PackageIds.MruDeleteChats).Visible || Query(PackageIds.MruRemoveTags).Enabled);
            Assert.Equal("Git Pull", Query(PackageIds.MruGitPull).Text);
            Assert.Equal("Pin", Query(PackageIds.MruPin).Text);
            Assert.Equal("Add tags...", Query(PackageIds.MruAddTags).Text);
            // A non-current worktree shows its branch, its folder name and a prunable marker.
            Assert.Equal(new[] { "old - w (prunable)" }, WorktreeCommands.GetItems().Where(item => !item.IsCurrent).Select(item => item.MenuText));

            // Two items are selected while a fetch is running.
            MruItemMenu.Current = new MruItemMenu { Item = work, Selection = new[] { work, tagged }, Worktrees = worktrees, IsFetching = true };
            Assert.False(Query(PackageIds.MruOpen).Visible || Query(PackageIds.MruWorktreesMenu).Visible || Query(PackageIds.MruPruneWorktrees).Visible);
            Assert.True(Query(PackageIds.MruRemoveTags).Enabled && Query(PackageIds.MruRemove).Visible);
            // The text counts the two selected projects.
            Assert.Equal("Remove tags (2 projects)...", Query(PackageIds.MruRemoveTags).Text);
            Assert.Equal("Fetching...", Query(PackageIds.MruGitFetch).Text);
            Assert.False(Query(PackageIds.MruGitPull).Enabled || Query(PackageIds.MruGitFetch).Enabled);
            // No worktree items are offered while more than one item is selected.
            Assert.Empty(WorktreeCommands.GetItems());

            // The chat flag is set on work, but the menu now targets tagged, a solution marked as
            // not existing and without git status. New chat, pull and delete chats are therefore
            // all off.
            work.HasCopilotChatSessions = true;
            MruItemMenu.Current = new MruItemMenu { Item = tagged, Selection = new[] { tagged } };
            Assert.False(Query(PackageIds.MruNewChat).Enabled || Query(PackageIds.MruGitPull).Enabled || Query(PackageIds.MruDeleteChats).Visible);
        }

        /// <summary>
        /// Each command runs against the loaded view model. The test checks the effects on the
        /// repositories, the pinned and recent lists, the stored tags, the visit history and the
        /// errors sent to the showError delegate.
        /// </summary>
        [Fact]
        public void Handler_PullsFetchesPinsRemovesTagsPrunesAndReportsErrors()
        {
            // The worktree's folder is deleted, so git later lists it as prunable.
            var worktree = Path.Combine(_folder.Path, "feature");
            Git(_work, "worktree add -b feature \"" + worktree + "\"");
            Directory.Delete(worktree, true);
            var backend = new FakeBackend();
            // One fake chat session in the work folder makes HasCopilotChatSessions true after
            // load.
            backend.SessionList.Add(new FakeSession("Chat", _work, DateTimeOffset.UtcNow));
            var errors = new List<string>();
            var opened = new List<string>();
            var edits = new List<(int Count, bool Remove)>();
            var viewModel = StartScreenViewModelTests.Create(_context, _options, () => backend, folder: _folder.Path,
                showErrorAsync: message => { errors.Add(message); return Task.CompletedTask; },
                openPathAsync: path => { opened.Add(path); return Task.CompletedTask; }, editTags: (items, remove) => edits.Add((items.Count, remove)));
            _context.Factory.Run(viewModel.LoadAsync);
            var work = Item(viewModel, _work);
            // Sets the menu target and selection, defaulting the selection to the item itself,
            // then executes the command.
            void Run(int id, MruItem item, params MruItem[] selection) => _context.Factory.Run(async () =>
            {
                await viewModel.SetRecentMenuAsync(item, selection.Length == 0 ? new[] { item } : selection);
                await MruItemMenu.ExecuteAsync(id);
            });

            Assert.True(work.HasCopilotChatSessions);
            // A commit pushed from the other clone leaves work one commit behind once it fetches.
            File.WriteAllText(Path.Combine(_other, "new.txt"), "news");
            Git(_other, "add .");
            Git(_other, "-c user.name=T -c user.email=t@example.test commit -m second");
            Git(_other, "push origin main");
            Run(PackageIds.MruGitFetch, work);
            Assert.Equal("main \u21931", work.GitText);
            // The solution is outside any repository, so its pull fails and one error is reported.
            // Work is still pulled to the pushed commit.
            Run(PackageIds.MruGitPull, work, Item(viewModel, _solution), work);
            Assert.StartsWith("Could not complete the project action. git pull --no-edit failed. fatal: not a git repository", errors.Single());
            Assert.Equal("main", work.GitText);
            Assert.Equal(Git(_other, "rev-parse HEAD").Trim(), work.HeadCommitId);

            _context.Factory.Run(() => viewModel.SetRecentMenuAsync(work, new[] { work }));
            // The worktree whose folder was deleted is listed as prunable. After the prune, only
            // the main worktree remains.
            Assert.True(MruItemMenu.Current.Worktrees.Single(item => !item.IsCurrent).IsPrunable);
            Run(PackageIds.MruPruneWorktrees, work);
            _context.Factory.Run(() => viewModel.SetRecentMenuAsync(work, new[] { work }));
            Assert.Single(MruItemMenu.Current.Worktrees);

            var missing = Item(viewModel, _missing);
            // Both selected items are pinned, so the Pinned group grows from the solution alone to
            // three items.
            Run(PackageIds.MruPin, missing, missing, work);
            Assert.Equal(new[] { "Pinned" }, viewModel.RecentGroups.Select(group => group.GroupName).Take(1));
            Assert.Equal(3, viewModel.RecentGroups[0].Items.Count);
            // Removing drops the entry from the list and from both stored option strings.
            Run(PackageIds.MruRemove, missing);
            Assert.DoesNotContain(missing, viewModel.RecentItems);
            Assert.DoesNotContain("gone", _options.ExtendedMruItems);
            Assert.DoesNotContain("gone", _options.PinnedItems);

            // Add tags passes both selected items to the editTags delegate with remove set to
            // false.
            Run(PackageIds.MruAddTags, work, work, Item(viewModel, _solution));
            Assert.Equal((2, false), edits.Single());
            // The input is split on commas and trimmed, and the tags come back in sorted order.
            Assert.True(_context.Factory.Run(() => viewModel.ChangeWorkspaceTagsAsync(new[] { work }, "ui, API", remove: false)));
            viewModel.BeginTagEdit();
            Assert.Equal(new[] { "API", "ui" }, viewModel.AvailableWorkspaceTags);
            Assert.Equal(new[] { "API", "ui" }, work.Tags);
            Assert.Contains("API", _options.WorkspaceTagsJson);
            // A string with only a comma and spaces yields no tags, so the change is refused and
            // an error is shown.
            Assert.False(_context.Factory.Run(() => viewModel.ChangeWorkspaceTagsAsync(new[] { work }, ", ", remove: true)));
            Assert.Equal("Select projects and at least one tag.", errors.Last());

            // The command reports an error saying the chats cannot be deleted.
            Run(PackageIds.MruDeleteChats, work);
            Assert.Contains("cannot delete them", errors.Last());

            // Opening sends the path to the open delegate, moves the entry to the top of the
            // stored recent list and records one visit in visits.json.
            Run(PackageIds.MruOpen, Item(viewModel, _solution));
            Assert.Equal(_solution, opened.Single());
            Assert.Equal(_solution, RecentProjectsStore.Read(_options.ExtendedMruItems)[0].Path);
            Assert.Single(_context.Factory.Run(() => WorkspaceVisitHistory.ReadAsync(Path.Combine(_folder.Path, "visits.json"), CancellationToken.None)));
        }
    }
}

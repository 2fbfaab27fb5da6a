/*
 * Tests GitStatusService.Instance against repositories built with the real git command, and tests
 * GitStatusParser on hand-written NUL-separated status records. RefreshAsync runs for a set of
 * root folders and reports whether the cached statuses changed. GetStatus then answers each path
 * from that cache, and for folders it takes the most severe status found beneath them. The service
 * is one shared instance, so each test's refresh replaces whatever the test before it left behind.
 */
using System.Threading;
using System.Threading.Tasks;
using FileView.Models;
using FileView.Services;
using Xunit;

namespace FileView.Tests
{
    /// <summary>Git status badges: the real git on a temporary repository, and the parser's rules.</summary>
    public class GitStatusTests
    {
        /// <summary>
        /// Looks up a path under the temporary folder; folders need isDirectory so that the answer
        /// takes in what lies beneath them.
        /// </summary>
        private static GitStatus Status(TempFolder temp, string relative, bool isDirectory = false) =>
            GitStatusService.Instance.GetStatus(temp.P(relative), isDirectory);

        [Fact]
        public async Task Refresh_reads_each_status_from_git_and_promotes_folders()
        {
            using var temp = new TempFolder();
            temp.Git("", "init -q");
            temp.File(".gitignore", "out/\n*.log\n");
            temp.File("src/changed.cs", "one");
            temp.File("src/clean.cs", "clean");
            temp.File("docs/clean.md", "clean");
            temp.Git("", "add .");
            temp.Git("", "commit -q -m first");
            temp.File("src/changed.cs", "two");
            temp.File("src/new.cs");
            temp.Git("", "add src/new.cs");
            temp.File("src/loose.txt");
            temp.File("docs/loose.txt");
            temp.File("out/bin/app.dll");
            temp.File("debug.log");

            // Only src is passed as a root, yet the statuses of out, debug.log and docs are
            // answered below, so the refresh covers the whole repository.
            Assert.True(await GitStatusService.Instance.RefreshAsync(new[] { temp.P("src") }, CancellationToken.None));

            Assert.Equal(GitStatus.Modified, Status(temp, "src/changed.cs"));
            Assert.Equal(GitStatus.Added, Status(temp, "src/new.cs"));
            Assert.Equal(GitStatus.Untracked, Status(temp, "src/loose.txt"));
            Assert.Equal(GitStatus.Unmodified, Status(temp, "src/clean.cs"));
            // An ignored folder and a file deep beneath it both read as Ignored.
            Assert.Equal(GitStatus.Ignored, Status(temp, "out", isDirectory: true));
            Assert.Equal(GitStatus.Ignored, Status(temp, "out/bin/app.dll"));
            Assert.Equal(GitStatus.Ignored, Status(temp, "debug.log"));
            // A folder shows the most severe status beneath it; ignored files promote nothing.
            Assert.Equal(GitStatus.Modified, Status(temp, "src", isDirectory: true));
            // docs holds only the clean clean.md and the untracked loose.txt, so it is raised to
            // Untracked.
            Assert.Equal(GitStatus.Untracked, Status(temp, "docs", isDirectory: true));
            // The repository root itself, reached through the empty relative path, reads
            // Unmodified and does not take on src's Modified.
            Assert.Equal(GitStatus.Unmodified, Status(temp, "", isDirectory: true));
            // A path outside every refreshed root gets None, even when its text starts with a
            // root's path.
            Assert.Equal(GitStatus.None, GitStatusService.Instance.GetStatus(temp.Root + "-elsewhere", true));

            // The same output again reports no change; no roots clears the cache.
            Assert.False(await GitStatusService.Instance.RefreshAsync(new[] { temp.Root }, CancellationToken.None));
            Assert.True(await GitStatusService.Instance.RefreshAsync(new string[0], CancellationToken.None));
            // With the cache dropped, a file that was Modified now reads None.
            Assert.Equal(GitStatus.None, Status(temp, "src/changed.cs"));
        }

        [Fact]
        public async Task Nested_repository_answers_for_its_own_files()
        {
            using var temp = new TempFolder();
            temp.Git("", "init -q");
            temp.File("outer.txt");
            temp.Git("", "add outer.txt");
            temp.Git("", "commit -q -m outer");
            temp.Folder("inner");
            temp.Git("inner", "init -q");
            temp.File("inner/tracked.txt", "a");
            temp.Git("inner", "add tracked.txt");
            temp.Git("inner", "commit -q -m inner");
            temp.File("inner/tracked.txt", "b");

            await GitStatusService.Instance.RefreshAsync(new[] { temp.Root, temp.P("inner") }, CancellationToken.None);

            // The outer repository sees the whole inner folder as untracked; the longest root wins.
            Assert.Equal(GitStatus.Modified, Status(temp, "inner/tracked.txt"));
            // outer.txt lies outside inner, so the outer repository answers for it, and there it
            // is clean.
            Assert.Equal(GitStatus.Unmodified, Status(temp, "outer.txt"));
        }

        [Fact]
        public void Parser_reads_renames_by_their_new_path_and_keeps_records_aligned()
        {
            // A rename record holds two NUL-terminated paths, new then old, and the parser must
            // consume both or every later record would shift by one. The codes used here are R
            // (renamed), ?? (untracked), UU (conflicted) and " M" (modified in the work tree).
            var map = GitStatusParser.Parse("R  dir/new.cs\0dir/old.cs\0?? loose.txt\0UU merge.cs\0 M dir/x.cs\0");

            // A rename is keyed by its new path as Modified; the old path is not in the map and
            // reads Unmodified.
            Assert.Equal(GitStatus.Modified, map.GetStatus("dir/new.cs"));
            Assert.Equal(GitStatus.Unmodified, map.GetStatus("dir/old.cs"));
            Assert.Equal(GitStatus.Untracked, map.GetStatus("loose.txt"));
            Assert.Equal(GitStatus.Conflicted, map.GetStatus("merge.cs"));
            // dir holds a renamed file and a modified file, so it is raised to Modified.
            Assert.Equal(GitStatus.Modified, map.GetStatus("dir"));
        }

        [Fact]
        public void Parser_does_not_promote_ignored_entries_and_matches_folder_prefixes_whole()
        {
            // An entry ending in '/' covers a whole folder: build/out/ and docs/new/cache/ are
            // ignored folders, and docs/new/ is an untracked one.
            var map = GitStatusParser.Parse("!! build/out/\0!! build/log.txt\0?? docs/new/\0!! docs/new/cache/\0");

            // build holds only ignored entries, so it is not raised and stays Unmodified.
            Assert.Equal(GitStatus.Unmodified, map.GetStatus("build"));
            Assert.Equal(GitStatus.Ignored, map.GetStatus("build/log.txt"));
            // a.dll is not listed itself, but it lies under the ignored folder build/out/.
            Assert.Equal(GitStatus.Ignored, map.GetStatus("build/out/a.dll"));
            Assert.Equal(GitStatus.Untracked, map.GetStatus("docs"));
            // The longest folder prefix wins, and "new/" does not cover "newer.md".
            Assert.Equal(GitStatus.Untracked, map.GetStatus("docs/new/a.md"));
            Assert.Equal(GitStatus.Ignored, map.GetStatus("docs/new/cache/x.bin"));
            Assert.Equal(GitStatus.Unmodified, map.GetStatus("docs/newer.md"));
            // Empty input yields an empty map.
            Assert.True(GitStatusParser.Parse("").IsEmpty);
        }

        [Fact]
        public void Git_root_is_found_from_a_git_folder_or_a_git_file()
        {
            using var temp = new TempFolder();
            temp.Folder("repo/.git");
            temp.File("worktree/.git", "gitdir: elsewhere");
            temp.Folder("repo/src/deep");

            // The search starts from a path with a trailing separator and walks up to the first
            // folder that holds .git.
            Assert.Equal(temp.P("repo"), RootPathResolver.FindGitRoot(temp.P("repo/src/deep/")));
            // A .git file also marks the root: the folder holding it is returned, whatever the
            // file points to.
            Assert.Equal(temp.P("worktree"), RootPathResolver.FindGitRoot(temp.P("worktree")));
            // When no .git is found, the result is null.
            Assert.Null(RootPathResolver.FindGitRoot(temp.Root));
        }
    }
}

/*
 * Tests FileSearch.Find and FileSearch.BuildVisibility. Find walks root folders on disk and
 * returns the paths that fit a query, matching names, or the path below the root when the query
 * holds a separator. BuildVisibility turns those matches into the set of rows to show and the set
 * of folders to expand. The cases cover substring and wildcard queries, case, excluded folders and
 * the result cap.
 */
using System.Linq;
using FileView.Services;
using Xunit;

namespace FileView.Tests
{
    /// <summary>Search: FileSearch over the disk with SearchPattern, and the rows it shows and expands.</summary>
    public class SearchTests
    {
        [Fact]
        public void Find_matches_names_and_paths_then_shows_and_expands_the_way_to_them()
        {
            using var temp = new TempFolder();
            string widget = temp.File("src/ui/Widget.cs");
            string readme = temp.File("docs/readme.md");

            var matches = FileSearch.Find(new[] { temp.Root }, "widg", matchCase: false);
            Assert.Equal(new[] { widget }, matches);

            // The root is passed with a trailing '/', but the sets name it without one. Every
            // folder from the match up to the root is both shown and expanded; the match itself is
            // only shown.
            FileSearch.BuildVisibility(matches, new[] { temp.Root + "/" }, out var visible, out var expand);
            Assert.Equal(new[] { widget, temp.P("src/ui"), temp.P("src"), temp.Root }.OrderBy(p => p), visible.OrderBy(p => p));
            Assert.Equal(new[] { temp.P("src/ui"), temp.P("src"), temp.Root }.OrderBy(p => p), expand.OrderBy(p => p));
            Assert.DoesNotContain(readme, visible);
        }

        [Fact]
        public void Patterns_follow_wildcards_paths_and_case()
        {
            using var temp = new TempFolder();
            string app = temp.File("src/App.cs");
            string appx = temp.File("src/App.csx");
            string test = temp.File("test/AppTests.cs");
            string[] roots = { temp.Root };

            // A wildcard covers the whole name; a plain query matches anywhere in it.
            Assert.Equal(new[] { app, test }, FileSearch.Find(roots, "*.cs", false).OrderBy(p => p));
            Assert.Equal(new[] { app, appx, test }, FileSearch.Find(roots, "app", false).OrderBy(p => p));
            Assert.Equal(new[] { app, appx }, FileSearch.Find(roots, "A?p.cs*", false).OrderBy(p => p));
            // A query with a separator is matched against the path from the root.
            Assert.Equal(new[] { app, appx }, FileSearch.Find(roots, "src/", false).OrderBy(p => p));
            // A backslash counts as a separator too, so this query is matched against the path
            // from the root.
            Assert.Equal(new[] { test }, FileSearch.Find(roots, @"test\*.cs", false));
            // With matchCase set, "app.cs" finds nothing, since both candidates are spelled with a
            // capital A.
            Assert.Empty(FileSearch.Find(roots, "app.cs", matchCase: true));
            // A plain query matches as a substring, so App.cs also finds App.csx.
            Assert.Equal(new[] { app, appx }, FileSearch.Find(roots, "App.cs", matchCase: true).OrderBy(p => p));
        }

        [Fact]
        public void Find_skips_excluded_folders_contents_and_stops_at_the_cap()
        {
            using var temp = new TempFolder();
            temp.File("node_modules/lib/index.js");
            temp.File("a.js");
            temp.File("b.js");
            temp.File("c.js");
            string[] roots = { temp.Root };

            // The excluded folder itself still matches by name; what is inside is not searched.
            Assert.Equal(new[] { temp.P("node_modules") }, FileSearch.Find(roots, "node_modules", false));
            // Three .js files are found; index.js lies inside node_modules and is not searched.
            Assert.Equal(3, FileSearch.Find(roots, ".js", false).Count);
            // maxResults stops the search once two matches are found.
            Assert.Equal(2, FileSearch.Find(roots, ".js", false, maxResults: 2).Count);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FileView.Services;
using Microsoft.Internal.VisualStudio.PlatformUI;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.PlatformUI;

namespace FileView.ToolWindows
{
    public class FileViewToolWindow : BaseToolWindow<FileViewToolWindow>
    {
        public override string GetTitle(int toolWindowId) => "File View";

        public override Type PaneType => typeof(Pane);

        public override async Task<FrameworkElement> CreateAsync(int toolWindowId, CancellationToken cancellationToken)
        {
            // The root is resolved before the switch to the main thread, so any resolver work that
            // can run off the UI thread does.
            string root = await RootPathResolver.ResolveAsync(null);

            // The tree control is a WPF element and must be created and attached on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            var tree = new FileViewControl();
            // Attach comes before LoadRoot, and Dispose calls Detach on the same control, so the
            // two calls bracket its lifetime.
            tree.Attach();
            tree.LoadRoot(root);
            return tree;
        }

        /// <summary>
        /// The pane's GUID identifies this tool window; changing it makes the shell treat the
        /// window as a new one.
        /// </summary>
        [Guid("b7e2c4a1-8f3d-4e6a-9c1b-2d5f7a8e9b0c")]
        internal class Pane : ToolWindowPane
        {
            // Backing store for the lazily created "Match case" option.
            private WindowSearchBooleanOption matchCaseOption;
            // Built once on first request.
            private IVsEnumWindowSearchOptions optionsEnum;
            // Cancels an in-flight filter scan when a new search replaces it.
            private CancellationTokenSource searchCts;

            public Pane()
            {
                // Folder icon for the tool window tab.
                BitmapImageMoniker = KnownMonikers.FolderOpened;

                // Toolbar from the package's command table, shown at the top.
                ToolBar = new System.ComponentModel.Design.CommandID(PackageGuids.FileView, PackageIds.FileViewToolbar);
                // The toolbar id must match a toolbar defined in the package command table under
                // the FileView GUID.
                ToolBarLocation = (int)VSTWT_LOCATION.VSTWT_TOP;
            }

            // Opt this window into VS window search.
            public override bool SearchEnabled => true;

            // Exposed so callers can read the current "Match case" value.
            // Its default is false, which keeps filtering case-insensitive.
            public WindowSearchBooleanOption MatchCaseOption =>
                matchCaseOption ??= new WindowSearchBooleanOption(
                    "Match case",
                    "Match case",
                    initialValue: false);

            public override IVsEnumWindowSearchOptions SearchOptionsEnum
            {
                get
                {
                    // The enumerator is built once and reused, so the shell always sees the same
                    // option instance.
                    if (optionsEnum is null)
                    {
                        var options = new List<IVsWindowSearchOption>
                        {
                            MatchCaseOption
                        };

                        optionsEnum = new WindowSearchOptionEnumerator(options);
                    }

                    return optionsEnum;
                }
            }

            public override IVsSearchTask CreateSearch(
                uint dwCookie,
                IVsSearchQuery pSearchQuery,
                IVsSearchCallback pSearchCallback)
            {
                // Returning null without a query or callback means no search task is started.
                if (pSearchQuery == null || pSearchCallback == null)
                {
                    return null;
                }

                return new FileViewSearchTask(dwCookie, pSearchQuery, pSearchCallback, this);
            }

            private sealed class FileViewSearchTask : VsSearchTask
            {
                private readonly Pane _pane;

                public FileViewSearchTask(
                    uint dwCookie,
                    IVsSearchQuery pSearchQuery,
                    IVsSearchCallback pSearchCallback,
                    Pane pane)
                    : base(dwCookie, pSearchQuery, pSearchCallback)
                {
                    _pane = pane;
                }

                protected override void OnStartSearch()
                {
                    // Reset to success first; only the general catch in SearchAsync sets a failure
                    // code.
                    ErrorCode = VSConstants.S_OK;

                    // Publish a fresh cancellation source so ClearSearch and
                    // OnStopSearch can abort an in-flight scan.
                    CancellationTokenSource cts = _pane.BeginSearch();

                    // Fire-and-forget so the search dialog stays responsive.
                    ThreadHelper.JoinableTaskFactory.RunAsync(() => SearchAsync(cts)).FireAndForget();
                }

                private async Task SearchAsync(CancellationTokenSource cts)
                {
                    CancellationToken ct = cts.Token;

                    try
                    {
                        // Reading SearchQuery and touching the tree need the
                        // main thread.
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(ct);

                        // The option and the query are read after the switch, so both are taken on
                        // the main thread.
                        bool matchCase = _pane.MatchCaseOption.Value;
                        string query = SearchQuery.SearchString ?? string.Empty;

                        if (_pane.Content is FileViewControl tree)
                        {
                            await tree.ApplySearchFilterAsync(query, matchCase, ct);
                        }

                        // The shell gets a nominal count of 1 for any non-blank query and 0 for a
                        // blank one, not the number of matching nodes.
                        SearchResults = string.IsNullOrWhiteSpace(query) ? 0u : 1u;
                    }
                    catch (OperationCanceledException)
                    {
                        // Superseded by a newer search or stopped; nothing to report.
                        SearchResults = 0u;
                    }
                    catch (Exception ex)
                    {
                        await ex.LogAsync();
                        // Any unexpected failure is reported to the shell as E_FAIL; cancellation
                        // is not treated as a failure.
                        ErrorCode = VSConstants.E_FAIL;
                        SearchResults = 0u;
                    }
                    finally
                    {
                        // CompleteSearch runs first so that the pane's source is released before
                        // the shell is told the search is done.
                        _pane.CompleteSearch(cts);
                        // The base OnStartSearch reports completion to the shell, so it runs on
                        // every path, including cancellation and failure.
                        base.OnStartSearch();
                    }
                }

                protected override void OnStopSearch()
                {
                    // This cancels whichever search is current on the pane, which is this task's
                    // own unless a newer one has replaced it.
                    _pane.CancelSearch();
                    SearchResults = 0u;
                }
            }

            public override void ClearSearch()
            {
                // Search state and the tree are UI-thread only.
                ThreadHelper.ThrowIfNotOnUIThread();

                CancelSearch();

                if (Content is FileViewControl tree)
                {
                    tree.ClearSearch();
                }
            }

            // Installs a fresh cancellation source for a new search, superseding
            // and cancelling any prior one.
            internal CancellationTokenSource BeginSearch()
            {
                // Cancelling first means two filter scans never run at the same time against the
                // tree.
                CancelSearch();
                var cts = new CancellationTokenSource();
                searchCts = cts;
                return cts;
            }

            // Clears the shared reference if this search is still the current
            // one, then releases the source. A newer BeginSearch may have already
            // replaced it, in which case only our own source is disposed.
            internal void CompleteSearch(CancellationTokenSource cts)
            {
                // A reference check, not a null check: a newer search's source must not be dropped
                // from the pane. The check and the clear are one atomic step, because BeginSearch
                // runs on the search thread while this may run on the main thread.
                Interlocked.CompareExchange(ref searchCts, null, cts);
                cts.Dispose();
            }

            // Best-effort cancellation; safe to call when nothing is in flight.
            internal void CancelSearch()
            {
                // The field is detached atomically before Cancel runs, so a callback that starts a
                // new search cannot have its source cancelled or cleared.
                CancellationTokenSource cts = Interlocked.Exchange(ref searchCts, null);
                if (cts == null)
                {
                    return;
                }

                try
                {
                    cts.Cancel();
                }
                catch (Exception ex)
                {
                    // cts is already detached by this point; a stray throw is
                    // still worth recording.
                    ex.LogError();
                }
            }

            // Configures the search box: instant start, indeterminate progress
            // and the watermark text.
            public override void ProvideSearchSettings(IVsUIDataSource pSearchSettings)
            {
                Utilities.SetValue(
                    pSearchSettings,
                    SearchSettingsDataSource.SearchStartTypeProperty.Name,
                    (uint)VSSEARCHSTARTTYPE.SST_INSTANT);
                Utilities.SetValue(
                    pSearchSettings,
                    SearchSettingsDataSource.SearchProgressTypeProperty.Name,
                    (uint)VSSEARCHPROGRESSTYPE.SPT_INDETERMINATE);
                Utilities.SetValue(
                    pSearchSettings,
                    SearchSettingsDataSource.SearchWatermarkProperty.Name,
                    "Search files");
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Abort any in-flight filter scan before tearing down.
                    CancelSearch();

                    // Content is null or a different type if creation failed, so the tree is
                    // detached only when it exists.
                    if (Content is FileViewControl tree)
                    {
                        tree.Detach();
                    }
                }

                // Base disposal runs on every path, including when disposing is false.
                base.Dispose(disposing);
            }
        }
    }
}

// Stand-in for Community.VisualStudio.Toolkit (not served here): document-saved and solution
// open/close events, from the shell's running document table and solution event sinks.
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Community.VisualStudio.Toolkit
{
    public sealed class Events
    {
        private DocumentEvents? _documentEvents;
        private SolutionEvents? _solutionEvents;

        internal Events()
        {
        }

        // Created on first use, on the UI thread, where the shell services are advised.
        public DocumentEvents DocumentEvents => _documentEvents ??= new DocumentEvents();

        public SolutionEvents SolutionEvents => _solutionEvents ??= new SolutionEvents();
    }

    public sealed class DocumentEvents : IVsRunningDocTableEvents
    {
        private readonly RunningDocumentTable _table;

        internal DocumentEvents()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _table = new RunningDocumentTable(ServiceProvider.GlobalProvider);
            _table.Advise(this);
        }

        /// <summary>Raised with the full path of each document after it is saved.</summary>
        public event Action<string>? Saved;

        int IVsRunningDocTableEvents.OnAfterSave(uint docCookie)
        {
            Saved?.Invoke(_table.GetDocumentInfo(docCookie).Moniker);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The remaining running-document-table callbacks only return S_OK and raise nothing in
        /// this stub, while the toolkit's DocumentEvents also reports documents opened and closed
        /// and windows shown and hidden.
        /// </summary>
        int IVsRunningDocTableEvents.OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining) => VSConstants.S_OK;

        int IVsRunningDocTableEvents.OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining) => VSConstants.S_OK;

        int IVsRunningDocTableEvents.OnAfterAttributeChange(uint docCookie, uint grfAttribs) => VSConstants.S_OK;

        int IVsRunningDocTableEvents.OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame) => VSConstants.S_OK;

        int IVsRunningDocTableEvents.OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame) => VSConstants.S_OK;
    }

    public sealed class SolutionEvents : IVsSolutionEvents, IVsSolutionEvents7
    {
        internal SolutionEvents()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (ServiceProvider.GlobalProvider.GetService(typeof(SVsSolution)) is IVsSolution solution)
            {
                solution.AdviseSolutionEvents(this, out _);
            }
        }

        public event Action<Solution?>? OnAfterOpenSolution;

        public event Action? OnAfterCloseSolution;

        /// <summary>Raised with the folder's path when a folder is opened in Open Folder mode.</summary>
        public event Action<string>? OnAfterOpenFolder;

        public event Action<string>? OnAfterCloseFolder;

        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            OnAfterOpenSolution?.Invoke(Solution.FromShell());
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved)
        {
            OnAfterCloseSolution?.Invoke();
            return VSConstants.S_OK;
        }

        void IVsSolutionEvents7.OnAfterOpenFolder(string folderPath) => OnAfterOpenFolder?.Invoke(folderPath);

        void IVsSolutionEvents7.OnAfterCloseFolder(string folderPath) => OnAfterCloseFolder?.Invoke(folderPath);

        void IVsSolutionEvents7.OnBeforeCloseFolder(string folderPath)
        {
        }

        void IVsSolutionEvents7.OnQueryCloseFolder(string folderPath, ref int pfCancel)
        {
        }

        void IVsSolutionEvents7.OnAfterLoadAllDeferredProjects()
        {
        }

        /// <summary>
        /// Project, query and before-close callbacks only return S_OK here, unlike the toolkit's
        /// SolutionEvents, which also raises events for projects opened, loaded, unloaded and
        /// closed and for the solution before it closes.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded) => VSConstants.S_OK;

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved) => VSConstants.S_OK;

        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy) => VSConstants.S_OK;

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy) => VSConstants.S_OK;

        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved) => VSConstants.S_OK;
    }
}

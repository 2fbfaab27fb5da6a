// Stand-in for Community.VisualStudio.Toolkit (not served here): the shell's message box.
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Community.VisualStudio.Toolkit
{
    public sealed class MessageBox
    {
        internal MessageBox()
        {
        }

        public VSConstants.MessageBoxResult ShowError(string title, string message = "")
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return Show(title, message, OLEMSGICON.OLEMSGICON_CRITICAL, OLEMSGBUTTON.OLEMSGBUTTON_OK);
        }

        public Task<VSConstants.MessageBoxResult> ShowErrorAsync(string title, string message = "") =>
            ShowAsync(title, message, OLEMSGICON.OLEMSGICON_CRITICAL);

        /// <summary>Asks an OK/Cancel question; true when the user answers OK.</summary>
        public async Task<bool> ShowConfirmAsync(string title, string message = "")
        {
            VSConstants.MessageBoxResult result = await ShowAsync(
                title, message, OLEMSGICON.OLEMSGICON_QUERY, OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL);
            return result == VSConstants.MessageBoxResult.IDOK || result == VSConstants.MessageBoxResult.IDYES;
        }

        /// <summary>
        /// The default button is always the first here; the toolkit's ShowAsync also takes the
        /// default button as a parameter.
        /// </summary>
        public async Task<VSConstants.MessageBoxResult> ShowAsync(
            string title,
            string message = "",
            OLEMSGICON icon = OLEMSGICON.OLEMSGICON_INFO,
            OLEMSGBUTTON buttons = OLEMSGBUTTON.OLEMSGBUTTON_OK)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return Show(title, message, icon, buttons);
        }

        private static VSConstants.MessageBoxResult Show(string title, string message, OLEMSGICON icon, OLEMSGBUTTON buttons)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return (VSConstants.MessageBoxResult)VsShellUtilities.ShowMessageBox(
                ServiceProvider.GlobalProvider, message, title, icon, buttons, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}

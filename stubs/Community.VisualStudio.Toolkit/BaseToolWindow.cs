// Stand-in for Community.VisualStudio.Toolkit (not served here): a tool window whose pane shows the
// element that CreateAsync builds.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Shell;

namespace Community.VisualStudio.Toolkit
{
    /// <summary>What a <see cref="ToolkitPackage"/> needs of a registered tool window.</summary>
    public interface IToolWindowProvider
    {
        Type PaneType { get; }

        string GetTitle(int toolWindowId);

        Task<FrameworkElement> CreateAsync(int toolWindowId, CancellationToken cancellationToken);
    }

    public abstract class BaseToolWindow<T> : IToolWindowProvider where T : BaseToolWindow<T>, new()
    {
        private static T? _instance;

        public ToolkitPackage Package { get; private set; }

        public abstract Type PaneType { get; }

        public abstract string GetTitle(int toolWindowId);

        /// <summary>Builds the content of the pane; the pane's <c>Content</c> becomes this element.</summary>
        public abstract Task<FrameworkElement> CreateAsync(int toolWindowId, CancellationToken cancellationToken);

        /// <summary>Registers the tool window with the package that creates its pane.</summary>
        public static void Initialize(ToolkitPackage package)
        {
            var instance = new T();
            ((BaseToolWindow<T>)instance).Package = package;
            package.AddToolWindow(instance);
            _instance = instance;
        }

        /// <summary>Shows the tool window, creating it when <paramref name="create"/> is set.</summary>
        public static async Task<ToolWindowPane?> ShowAsync(int id = 0, bool create = true)
        {
            T instance = _instance ?? throw new InvalidOperationException(
                $"{typeof(T).Name} is not registered; call RegisterToolWindows from the package first.");
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return await instance.Package.ShowToolWindowAsync(
                instance.PaneType, id, create, instance.Package.DisposalToken) as ToolWindowPane;
        }
    }
}

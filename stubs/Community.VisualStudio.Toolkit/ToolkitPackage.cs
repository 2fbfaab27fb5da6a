// Stand-in for Community.VisualStudio.Toolkit (not served here): the package base that creates the
// registered tool windows, and the registration of tool windows and commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Community.VisualStudio.Toolkit
{
    public abstract class ToolkitPackage : AsyncPackage
    {
        private readonly List<IToolWindowProvider> _toolWindows = new();

        public void AddToolWindow(IToolWindowProvider toolWindow) => _toolWindows.Add(toolWindow);

        public override IVsAsyncToolWindowFactory GetAsyncToolWindowFactory(Guid toolWindowType) =>
            Find(toolWindowType) is null ? base.GetAsyncToolWindowFactory(toolWindowType) : this;

        protected override string GetToolWindowTitle(Type toolWindowType, int id) =>
            Find(toolWindowType.GUID)?.GetTitle(id) ?? base.GetToolWindowTitle(toolWindowType, id);

        protected override async Task<object> InitializeToolWindowAsync(Type toolWindowType, int id, CancellationToken cancellationToken)
        {
            IToolWindowProvider? toolWindow = Find(toolWindowType.GUID);
            return toolWindow is null
                ? await base.InitializeToolWindowAsync(toolWindowType, id, cancellationToken)
                : await toolWindow.CreateAsync(id, cancellationToken);
        }

        // The panes have only a parameterless constructor, so the element built by CreateAsync is
        // handed over as their content.
        protected override WindowPane InstantiateToolWindow(Type toolWindowType, object context)
        {
            if (context is FrameworkElement content && Find(toolWindowType.GUID) is not null)
            {
                var pane = (ToolWindowPane)Activator.CreateInstance(toolWindowType);
                pane.Content = content;
                return pane;
            }

            return base.InstantiateToolWindow(toolWindowType, context);
        }

        private IToolWindowProvider? Find(Guid paneGuid) =>
            _toolWindows.FirstOrDefault(toolWindow => toolWindow.PaneType.GUID == paneGuid);
    }

    public static class ToolkitPackageExtensions
    {
        /// <summary>Initializes every tool window declared in the package's assembly.</summary>
        public static void RegisterToolWindows(this ToolkitPackage package)
        {
            foreach (Type baseType in FindClosedBases(package, typeof(BaseToolWindow<>)))
            {
                baseType.GetMethod("Initialize").Invoke(null, new object[] { package });
            }
        }

        /// <summary>Initializes every command declared in the package's assembly.</summary>
        public static async Task RegisterCommandsAsync(this AsyncPackage package)
        {
            foreach (Type baseType in FindClosedBases(package, typeof(BaseCommand<>)))
            {
                await (Task)baseType.GetMethod("InitializeAsync").Invoke(null, new object[] { package });
            }
        }

        // For each concrete class in the package's assembly built on the generic base, that base
        // closed over the class.
        private static IEnumerable<Type> FindClosedBases(AsyncPackage package, Type genericBase)
        {
            foreach (Type type in package.GetType().Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
            {
                for (Type? baseType = type.BaseType; baseType is not null; baseType = baseType.BaseType)
                {
                    if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == genericBase)
                    {
                        yield return baseType;
                        break;
                    }
                }
            }
        }
    }
}

// Stand-in for Community.VisualStudio.Toolkit (not served here): a menu command bound to its id
// in the command table.
using System;
using System.ComponentModel.Design;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace Community.VisualStudio.Toolkit
{
    /// <summary>The command set and id of a command in the package's command table.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string commandSetGuid, int commandId)
        {
            Guid = new Guid(commandSetGuid);
            Id = commandId;
        }

        public Guid Guid { get; }

        public int Id { get; }
    }

    public abstract class BaseCommand<T> where T : BaseCommand<T>, new()
    {
        public AsyncPackage Package { get; private set; }

        public OleMenuCommand Command { get; private set; }

        /// <summary>Adds the command to the package's menu command service.</summary>
        public static async Task<T> InitializeAsync(AsyncPackage package)
        {
            CommandAttribute attribute = typeof(T).GetCustomAttribute<CommandAttribute>()
                ?? throw new InvalidOperationException($"{typeof(T).Name} has no [Command] attribute.");

            var instance = new T();
            BaseCommand<T> command = instance;
            command.Package = package;
            command.Command = new OleMenuCommand(command.Execute, new CommandID(attribute.Guid, attribute.Id));
            command.Command.BeforeQueryStatus += (sender, e) => command.BeforeQueryStatus(e);

            await package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as IMenuCommandService
                ?? throw new InvalidOperationException("The menu command service is not available.");
            commandService.AddCommand(command.Command);
            return instance;
        }

        protected virtual void Execute(object sender, EventArgs e)
        {
            Package.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await ExecuteAsync((OleMenuCmdEventArgs)e);
                }
                catch (Exception ex)
                {
                    await ex.LogAsync();
                }
            }).FireAndForget();
        }

        protected virtual Task ExecuteAsync(OleMenuCmdEventArgs e) => Task.CompletedTask;

        /// <summary>Sets the command's state before a menu or toolbar shows it.</summary>
        protected virtual void BeforeQueryStatus(EventArgs e)
        {
        }
    }
}

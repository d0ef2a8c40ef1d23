// Replacement for Community.VisualStudio.Toolkit's command base classes, written for StartScreen's calls.
// Commands are registered with the package's menu command service from the Visual Studio SDK.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace Community.VisualStudio.Toolkit
{
    /// <summary>A menu command whose id comes from the <see cref="CommandAttribute"/> of <typeparamref name="T"/>.</summary>
    public abstract class BaseCommand<T> where T : class, new()
    {
        protected OleMenuCommand Command { get; private set; }

        protected AsyncPackage Package { get; private set; }

        public static async Task<T> InitializeAsync(AsyncPackage package)
        {
            var instance = new T();
            var command = (BaseCommand<T>)(object)instance;
            command.Package = package;
            // The handler runs ExecuteAsync directly through CommandRegistration.Run, which logs
            // failures. The toolkit's BaseCommand instead routes through an overridable
            // Execute(object, EventArgs), which this stub does not have.
            command.Command = new OleMenuCommand((sender, e) => CommandRegistration.Run(package, () => command.ExecuteAsync((OleMenuCmdEventArgs)e)),
                CommandRegistration.GetId(typeof(T), package));
            command.Command.BeforeQueryStatus += (sender, e) => command.BeforeQueryStatus(e);
            await CommandRegistration.AddAsync(package, command.Command);
            return instance;
        }

        protected virtual void BeforeQueryStatus(EventArgs e)
        {
        }

        protected virtual Task ExecuteAsync(OleMenuCmdEventArgs e) => Task.CompletedTask;
    }

    /// <summary>
    /// A dynamic item list: the command id is the first of a range, and each item of
    /// <see cref="GetItems"/> takes the next id in that range.
    /// </summary>
    public abstract class BaseDynamicCommand<TCommand, TItem> where TCommand : class, new()
    {
        public static async Task<TCommand> InitializeAsync(AsyncPackage package)
        {
            var instance = new TCommand();
            var owner = (BaseDynamicCommand<TCommand, TItem>)(object)instance;
            await CommandRegistration.AddAsync(package, new DynamicItemCommand(owner, package, CommandRegistration.GetId(typeof(TCommand), package)));
            return instance;
        }

        protected abstract IReadOnlyList<TItem> GetItems();

        protected virtual void BeforeQueryStatus(OleMenuCommand command, EventArgs e, TItem item)
        {
        }

        protected abstract Task ExecuteAsync(OleMenuCmdEventArgs e, TItem item);

        private sealed class DynamicItemCommand : OleMenuCommand
        {
            private readonly BaseDynamicCommand<TCommand, TItem> _owner;
            private IReadOnlyList<TItem> _items = Array.Empty<TItem>();

            internal DynamicItemCommand(BaseDynamicCommand<TCommand, TItem> owner, AsyncPackage package, CommandID id)
                : base((sender, e) => ((DynamicItemCommand)sender).Execute(package, (OleMenuCmdEventArgs)e), null,
                      (sender, e) => ((DynamicItemCommand)sender).QueryStatus(e), id)
            {
                _owner = owner;
            }

            public override bool DynamicItemMatch(int cmdId)
            {
                var index = cmdId - CommandID.ID;
                MatchedCommandId = index >= 0 && index < _items.Count ? cmdId : 0;
                return MatchedCommandId != 0;
            }

            private int TakeIndex()
            {
                // Visual Studio asks for the first id of the range before the others, so the list is
                // read again there; the match is cleared for the next query.
                if (MatchedCommandId == 0)
                {
                    _items = _owner.GetItems() ?? Array.Empty<TItem>();
                }

                var index = MatchedCommandId == 0 ? 0 : MatchedCommandId - CommandID.ID;
                MatchedCommandId = 0;
                return index;
            }

            private void QueryStatus(EventArgs e)
            {
                var index = TakeIndex();
                Visible = Enabled = index < _items.Count;
                if (Visible)
                {
                    _owner.BeforeQueryStatus(this, e, _items[index]);
                }
            }

            private void Execute(AsyncPackage package, OleMenuCmdEventArgs e)
            {
                var index = MatchedCommandId == 0 ? 0 : MatchedCommandId - CommandID.ID;
                MatchedCommandId = 0;
                if (index < _items.Count)
                {
                    var item = _items[index];
                    CommandRegistration.Run(package, () => _owner.ExecuteAsync(e, item));
                }
            }
        }
    }

    public static class CommandRegistration
    {
        /// <summary>Registers every command class of the package's assembly that has a <see cref="CommandAttribute"/>.</summary>
        public static async Task RegisterCommandsAsync(this AsyncPackage package)
        {
            foreach (var type in package.GetType().Assembly.GetTypes()
                .Where(type => !type.IsAbstract && !type.IsGenericTypeDefinition && type.IsDefined(typeof(CommandAttribute), false)))
            {
                var initialize = type.GetMethod("InitializeAsync", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                    ?? throw new InvalidOperationException(type.FullName + " is not a command class.");
                await (Task)initialize.Invoke(null, new object[] { package });
            }
        }

        internal static CommandID GetId(Type type, AsyncPackage package)
        {
            var attribute = type.GetCustomAttribute<CommandAttribute>()
                ?? throw new InvalidOperationException(type.FullName + " has no Command attribute.");
            return new CommandID(package.GetType().GUID, attribute.Id);
        }

        internal static async Task AddAsync(AsyncPackage package, MenuCommand command)
        {
            var service = await package.GetServiceAsync(typeof(IMenuCommandService)) as IMenuCommandService
                ?? throw new InvalidOperationException("The menu command service is not available.");
            service.AddCommand(command);
        }

        /// <summary>Runs a command's work without blocking the menu; a failure is logged.</summary>
        internal static void Run(AsyncPackage package, Func<Task> execute)
        {
            package.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await execute();
                }
                catch (Exception ex)
                {
                    await ex.LogAsync();
                }
            }).FileAndForget("StartScreen/Command");
        }
    }
}

// Replacement for Community.VisualStudio.Toolkit's package and tool window base classes, written for
// StartScreen's calls. Tool windows are created asynchronously through the Visual Studio SDK's
// AsyncPackage tool window factory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Community.VisualStudio.Toolkit
{
    /// <summary>A package whose tool windows derive from <see cref="BaseToolWindow{T}"/>.</summary>
    public abstract class ToolkitPackage : AsyncPackage
    {
        private readonly List<IToolWindowProvider> _toolWindows = new List<IToolWindowProvider>();

        /// <summary>Registers every tool window class of the package's assembly.</summary>
        public void RegisterToolWindows()
        {
            foreach (var type in GetType().Assembly.GetTypes().Where(type => !type.IsAbstract && typeof(IToolWindowProvider).IsAssignableFrom(type)))
            {
                var provider = (IToolWindowProvider)Activator.CreateInstance(type);
                provider.Register(this);
                _toolWindows.Add(provider);
            }
        }

        public override IVsAsyncToolWindowFactory GetAsyncToolWindowFactory(Guid toolWindowType) =>
            _toolWindows.Any(window => window.PaneType.GUID == toolWindowType) ? this : null;

        protected override string GetToolWindowTitle(Type toolWindowType, int id) => Find(toolWindowType).GetTitle(id);

        protected override async Task<object> InitializeToolWindowAsync(Type toolWindowType, int id, CancellationToken cancellationToken) =>
            await Find(toolWindowType).CreateAsync(id, cancellationToken);

        private IToolWindowProvider Find(Type paneType) => _toolWindows.First(window => window.PaneType == paneType);
    }

    internal interface IToolWindowProvider
    {
        Type PaneType { get; }
        string GetTitle(int toolWindowId);
        Task<FrameworkElement> CreateAsync(int toolWindowId, CancellationToken cancellationToken);
        void Register(ToolkitPackage package);
    }

    /// <summary>
    /// A tool window: its pane type, whose constructor takes the content that
    /// <see cref="CreateAsync"/> returns, its title and its content.
    /// </summary>
    public abstract class BaseToolWindow<T> : IToolWindowProvider where T : BaseToolWindow<T>, new()
    {
        private static ToolkitPackage _package;
        private static Type _paneType;

        protected ToolkitPackage Package => _package;

        public abstract Type PaneType { get; }

        public abstract string GetTitle(int toolWindowId);

        public abstract Task<FrameworkElement> CreateAsync(int toolWindowId, CancellationToken cancellationToken);

        void IToolWindowProvider.Register(ToolkitPackage package)
        {
            _package = package;
            _paneType = PaneType;
        }

        /// <summary>Shows the tool window, creating it when it does not exist yet.</summary>
        public static async Task<ToolWindowPane> ShowAsync(int id = 0, bool create = true)
        {
            var package = _package ?? throw new InvalidOperationException(typeof(T).Name + " is not registered by a loaded package.");
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();
            return await package.ShowToolWindowAsync(_paneType, id, create, package.DisposalToken);
        }
    }
}

/*
 * Hosts the start screen as a Visual Studio tool window. CreateAsync builds a StartScreenViewModel
 * on the main thread, starts its LoadAsync without waiting for it, and returns the control, which
 * Pane receives as its content. When the pane is disposed, it disposes that view model, which
 * cancels the loads and ends the store subscription.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;

namespace StartScreen.ToolWindows
{
    /// <summary>The start screen tool window: its view, bound to a view model that loads every section.</summary>
    internal sealed class StartScreenWindow : BaseToolWindow<StartScreenWindow>
    {
        public override Type PaneType => typeof(Pane);

        public override string GetTitle(int toolWindowId) => Vsix.Name;

        public override async Task<FrameworkElement> CreateAsync(int toolWindowId, CancellationToken cancellationToken)
        {
            await Package.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            var viewModel = new StartScreenViewModel();
            // The load is not awaited, so the window shows before its sections fill; a failure is
            // filed under this class's name.
            Package.JoinableTaskFactory.RunAsync(viewModel.LoadAsync).FileAndForget(nameof(StartScreenWindow));
            return new StartScreenControl(viewModel);
        }

        [Guid("8c3f2a51-6b0e-4d7a-9f41-2e5d7c9b1a30")]
        public sealed class Pane : ToolWindowPane
        {
            /// <summary>Takes the view that <see cref="CreateAsync"/> made.</summary>
            public Pane(object content)
            {
                BitmapImageMoniker = KnownMonikers.Home;
                Content = content;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    (Content as StartScreenControl)?.ViewModel.Dispose();
                }

                base.Dispose(disposing);
            }
        }
    }
}

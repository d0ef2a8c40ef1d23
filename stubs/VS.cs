// Replacement for Community.VisualStudio.Toolkit's VS entry point, written for StartScreen's calls. Each
// member does its work through the Visual Studio SDK's services.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Community.VisualStudio.Toolkit
{
    public static class VS
    {
        public static MessageBox MessageBox { get; } = new MessageBox();
        public static Windows Windows { get; } = new Windows();
        public static Services Services { get; } = new Services();
        public static Commands Commands { get; } = new Commands();

        internal static async Task<TInterface> GetServiceAsync<TService, TInterface>() where TInterface : class
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return await AsyncServiceProvider.GlobalProvider.GetServiceAsync(typeof(TService)) as TInterface
                ?? throw new InvalidOperationException(typeof(TService).Name + " is not available.");
        }
    }

    public sealed class MessageBox
    {
        public async Task ShowErrorAsync(string line1, string line2 = "")
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, line2, line1, OLEMSGICON.OLEMSGICON_CRITICAL,
                OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }

    public sealed class Windows
    {
        /// <summary>Creates a new pane of the Output window.</summary>
        public async Task<OutputWindowPane> CreateOutputWindowPaneAsync(string name)
        {
            var output = await VS.GetServiceAsync<SVsOutputWindow, IVsOutputWindow>();
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var id = Guid.NewGuid();
            ErrorHandler.ThrowOnFailure(output.CreatePane(ref id, name, 1, 0));
            ErrorHandler.ThrowOnFailure(output.GetPane(ref id, out var pane));
            return new OutputWindowPane(pane);
        }
    }

    public sealed class OutputWindowPane
    {
        private readonly IVsOutputWindowPane _pane;

        internal OutputWindowPane(IVsOutputWindowPane pane)
        {
            _pane = pane;
        }

        public async Task WriteLineAsync(string value)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            ErrorHandler.ThrowOnFailure(_pane.OutputStringThreadSafe(value + Environment.NewLine));
        }
    }

    public sealed class Services
    {
        public Task<IVsShell> GetShellAsync() => VS.GetServiceAsync<SVsShell, IVsShell>();
    }

    public sealed class Commands
    {
        /// <summary>Runs a command with an optional argument; false when the command is unavailable or fails.</summary>
        public async Task<bool> ExecuteAsync(Guid commandGroup, int commandId, string argument = "")
        {
            var dispatcher = await VS.GetServiceAsync<SUIHostCommandDispatcher, IOleCommandTarget>();
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var status = new[] { new OLECMD { cmdID = (uint)commandId } };
            if (ErrorHandler.Failed(dispatcher.QueryStatus(ref commandGroup, 1, status, IntPtr.Zero)) ||
                (status[0].cmdf & (uint)OLECMDF.OLECMDF_ENABLED) == 0)
            {
                return false;
            }

            // A VARIANT is at most 24 bytes; the argument is passed as a BSTR inside it.
            var variant = IntPtr.Zero;
            try
            {
                if (!string.IsNullOrEmpty(argument))
                {
                    variant = Marshal.AllocCoTaskMem(24);
                    Marshal.GetNativeVariantForObject(argument, variant);
                }

                return ErrorHandler.Succeeded(dispatcher.Exec(ref commandGroup, (uint)commandId, (uint)OLECMDEXECOPT.OLECMDEXECOPT_DODEFAULT, variant, IntPtr.Zero));
            }
            finally
            {
                if (variant != IntPtr.Zero)
                {
                    VariantClear(variant);
                    Marshal.FreeCoTaskMem(variant);
                }
            }
        }

        [DllImport("oleaut32.dll")]
        private static extern int VariantClear(IntPtr variant);
    }
}

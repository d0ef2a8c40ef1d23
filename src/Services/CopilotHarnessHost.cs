using System.Collections;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;

namespace StartScreen.Services
{
    /// <summary>Finds the parts of Visual Studio's Copilot harness by their contract names.</summary>
    internal static class CopilotHarnessHost
    {
        internal const string NavigatorContract = "Microsoft.VisualStudio.Copilot.UI.HarnessUi.IHarnessSessionNavigator";

        /// <summary>The MEF export with the contract name, or null when Visual Studio has none.</summary>
        internal static object GetExport(string contractName) => ThreadHelper.JoinableTaskFactory.Run(async () =>
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var componentModel = await AsyncServiceProvider.GlobalProvider.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
            var import = new ContractBasedImportDefinition(contractName, null, null, ImportCardinality.ZeroOrMore, false, false, CreationPolicy.Any);
            return componentModel?.DefaultExportProvider.GetExports(import).FirstOrDefault()?.Value;
        });

        /// <summary>
        /// The session navigator the registry offers: a property or parameterless method of its
        /// contract whose value is a navigator, or a list of them.
        /// </summary>
        internal static object FindNavigator(object registry)
        {
            var contract = CopilotHarnessAdapter.RequireContract(registry, CopilotHarnessAdapter.NavigatorRegistryContract);
            return contract.GetProperties().Select(property => property.GetValue(registry))
                .Concat(contract.GetMethods().Where(method => !method.IsSpecialName && method.GetParameters().Length == 0 &&
                    (method.ReturnType.FullName == NavigatorContract || typeof(IEnumerable).IsAssignableFrom(method.ReturnType)))
                    .Select(method => method.Invoke(registry, null)))
                .SelectMany(value => value is IEnumerable list && !(value is string) ? list.Cast<object>() : new[] { value })
                .FirstOrDefault(value => value?.GetType().GetInterfaces().Any(type => type.FullName == NavigatorContract) == true)
                ?? throw new System.NotSupportedException("The installed Copilot offers no session navigator.");
        }
    }
}

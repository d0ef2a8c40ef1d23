// Replacement for Community.VisualStudio.Toolkit's option model, written for StartScreen's calls.
// Values are kept in the Visual Studio user settings store, one JSON value per property.
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Settings;
using Microsoft.VisualStudio.Threading;

namespace Community.VisualStudio.Toolkit
{
    /// <summary>Settings whose public read-write properties persist in the user settings store.</summary>
    public abstract class BaseOptionModel<T> where T : BaseOptionModel<T>, new()
    {
        private static readonly AsyncLazy<T> _liveInstance = new AsyncLazy<T>(CreateAsync, null);

        /// <summary>The shared instance, loaded on first use.</summary>
        public static T Instance => ThreadHelper.JoinableTaskFactory.Run(GetLiveInstanceAsync);

        /// <summary>The shared instance, loaded from the settings store once.</summary>
        public static Task<T> GetLiveInstanceAsync() => _liveInstance.GetValueAsync();

        protected virtual string CollectionName => typeof(T).FullName;

        public virtual async Task SaveAsync()
        {
            var store = await GetStoreAsync();
            if (!store.CollectionExists(CollectionName))
            {
                store.CreateCollection(CollectionName);
            }

            foreach (var property in GetSettings())
            {
                store.SetString(CollectionName, property.Name, JsonSerializer.Serialize(property.GetValue(this), property.PropertyType));
            }
        }

        private static async Task<T> CreateAsync()
        {
            var model = new T();
            var store = await GetStoreAsync();
            foreach (var property in GetSettings().Where(property => store.PropertyExists(model.CollectionName, property.Name)))
            {
                try
                {
                    property.SetValue(model, JsonSerializer.Deserialize(store.GetString(model.CollectionName, property.Name), property.PropertyType));
                }
                catch (JsonException ex)
                {
                    // A value that no longer reads keeps its default.
                    await ex.LogAsync("Setting " + property.Name + " could not be read.");
                }
            }

            return model;
        }

        private static PropertyInfo[] GetSettings() => typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite).ToArray();

        private static async Task<WritableSettingsStore> GetStoreAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return new ShellSettingsManager(ServiceProvider.GlobalProvider).GetWritableSettingsStore(SettingsScope.UserSettings);
        }
    }
}

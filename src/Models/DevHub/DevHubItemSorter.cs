using System;
using System.Collections.Generic;
using System.Linq;

namespace StartScreen.Models.DevHub
{
    internal static class DevHubItemSorter
    {
        /// <summary>
        /// Newest first; GitHubFirst and AzureDevOpsFirst put that host's items ahead, newest first
        /// within each group, and items without a repository last.
        /// </summary>
        internal static IEnumerable<T> Sort<T>(IEnumerable<T> items, DevHubSortOrder order, Func<T, RemoteRepoIdentifier> getRepository, Func<T, DateTime> getUpdatedAt)
        {
            int Rank(T item)
            {
                if (order == DevHubSortOrder.MostRecent) return 0;
                var repository = getRepository(item);
                if (repository == null) return 2;
                return (repository.Host == "github.com") == (order == DevHubSortOrder.GitHubFirst) ? 0 : 1;
            }

            return items.OrderBy(Rank).ThenByDescending(getUpdatedAt);
        }
    }
}

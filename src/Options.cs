/*
 * Holds the extension's persisted settings as one Community.VisualStudio.Toolkit option model, so
 * every property here is read and saved through the shared Options instance that BaseOptionModel
 * provides. Every property is marked Browsable(false), which hides it from any property grid, so
 * these values are only changed from code. The Last…Seen timestamps start at DateTime.MinValue,
 * which is earlier than any real time. The string properties default to empty rather than null.
 * ApplyWorkViewsDefault is the one piece of logic: it moves the default DevHub tab onto a
 * work-oriented view.
 */
using System;
using System.ComponentModel;
using Community.VisualStudio.Toolkit;
using StartScreen.Models.DevHub;

namespace StartScreen
{
    internal class Options : BaseOptionModel<Options>
    {
        /// <summary>
        /// DateTime.MinValue means no time has been recorded yet.
        /// </summary>
        [Browsable(false)]
        public DateTime LastDevHubIssuesSeen { get; set; } = DateTime.MinValue;

        [Browsable(false)]
        public DateTime LastDevHubPrsSeen { get; set; } = DateTime.MinValue;

        [Browsable(false)]
        public DateTime LastDevHubCiSeen { get; set; } = DateTime.MinValue;

        [Browsable(false)]
        public DateTime LastNewsBlogsSeen { get; set; } = DateTime.MinValue;

        [Browsable(false)]
        public DateTime LastNewsVideosSeen { get; set; } = DateTime.MinValue;

        /// <summary>
        /// The DefaultValue attributes describe defaults to tools that read them; the property
        /// initializers are what set the starting values.
        /// </summary>
        [Browsable(false)]
        [DefaultValue(false)]
        public bool ShowSolutionsOnly { get; set; }

        [Browsable(false)]
        [DefaultValue(360d)]
        public double SplitterPosition { get; set; } = 360;

        [Browsable(false)]
        [DefaultValue(false)]
        public bool HasAppliedOverviewDefault { get; set; }

        [Browsable(false)]
        [DefaultValue(true)]
        public bool DevHubEnabled { get; set; } = true;

        [Browsable(false)]
        [DefaultValue(true)]
        public bool NewsUpdatesEnabled { get; set; } = true;

        [Browsable(false)]
        [DefaultValue(true)]
        public bool DevHubGitHubEnabled { get; set; } = true;

        [Browsable(false)]
        [DefaultValue(true)]
        public bool DevHubAzureDevOpsEnabled { get; set; } = true;

        /// <summary>
        /// Empty means no search text.
        /// </summary>
        [Browsable(false)]
        [DefaultValue("")]
        public string DevHubSearchQuery { get; set; } = "";

        [Browsable(false)]
        [DefaultValue(DevHubDefaultTab.MyWork)]
        public DevHubDefaultTab DevHubDefaultTab { get; set; } = DevHubDefaultTab.MyWork;

        /// <summary>
        /// Rewrites DevHubDefaultTab in memory and returns whether it changed; it does not save, so
        /// the caller has to persist the result.
        /// </summary>
        internal bool ApplyWorkViewsDefault()
        {
            // MyWork and Incoming are already acceptable, so they are left alone and false is
            // returned.
            if (DevHubDefaultTab == DevHubDefaultTab.MyWork || DevHubDefaultTab == DevHubDefaultTab.Incoming)
            {
                return false;
            }

            // Overview, PullRequests and Builds map to Issues, and any other value, such as
            // Issues, maps to PullRequests. Every case reaching here ends on a different tab than
            // it started, so returning true always means a real change.
            DevHubDefaultTab = DevHubDefaultTab == DevHubDefaultTab.Overview ||
                DevHubDefaultTab == DevHubDefaultTab.PullRequests ||
                DevHubDefaultTab == DevHubDefaultTab.Builds
                    ? DevHubDefaultTab.Issues
                    : DevHubDefaultTab.PullRequests;
            return true;
        }

        [Browsable(false)]
        public DateTime LastOverviewSeen { get; set; } = DateTime.MinValue;

        [Browsable(false)]
        [DefaultValue(DevHubSortOrder.MostRecent)]
        public DevHubSortOrder DevHubSortOrder { get; set; }

        [Browsable(false)]
        [DefaultValue("")]
        public string DevHubGitHubAccount { get; set; } = "";

        [Browsable(false)]
        [DefaultValue("")]
        public string DevHubAdoServers { get; set; } = "";

        [Browsable(false)]
        [DefaultValue(AzureDevOpsAuthenticationMode.Automatic)]
        public AzureDevOpsAuthenticationMode DevHubAdoAuthentication { get; set; }

        [Browsable(false)]
        [DefaultValue(true)]
        public bool DevHubBitbucketEnabled { get; set; } = true;

        [Browsable(false)]
        [DefaultValue(false)]
        public bool HasDisabledBuiltInStartWindow { get; set; }

        [Browsable(false)]
        [DefaultValue(true)]
        public bool ShowTipsAndExtensions { get; set; } = true;

        /// <summary>
        /// Stored as a single string so the settings store only has to hold a plain text value.
        /// </summary>
        [Browsable(false)]
        [DefaultValue("")]
        public string DevHubItemPreferences { get; set; } = "";

        [Browsable(false)]
        [DefaultValue("")]
        public string WorkspaceTagsJson { get; set; } = "";

        [Browsable(false)]
        [DefaultValue("")]
        public string PinnedItems { get; set; } = "";

        [Browsable(false)]
        [DefaultValue("")]
        public string PinnedArticles { get; set; } = "";

        [Browsable(false)]
        [DefaultValue("")]
        public string ExtendedMruItems { get; set; } = "";

        /// <summary>
        /// When the feeds last refreshed from the network. It lives for the session and is never
        /// saved.
        /// </summary>
        internal static RefreshTimes CurrentRefresh { get; set; }

        /// <summary>
        /// Nothing here persists these values, because they sit on the static CurrentRefresh
        /// property rather than on the saved model.
        /// </summary>
        internal sealed class RefreshTimes
        {
            /// <summary>
            /// Null until a refresh time has been assigned.
            /// </summary>
            public DateTimeOffset? YouTube { get; set; }
        }
    }
}

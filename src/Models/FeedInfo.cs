using System.Text.Json.Serialization;

namespace StartScreen.Models
{
    /// <summary>
    /// Represents a news feed point from Visual Studio settings.
    /// </summary>
    public class FeedInfo
    {
        /// <summary>
        /// Gets or sets the display name of the feed.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the URL of the RSS/Atom feed.
        /// </summary>
        [JsonPropertyName("url")]
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the feed is enabled.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }
    }
}

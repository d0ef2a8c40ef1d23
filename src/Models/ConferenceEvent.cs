using System;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;

namespace StartScreen.Models
{
    /// <summary>
    /// Represents a conference or event with registration details.
    /// </summary>
    public sealed class ConferenceEvent : INotifyPropertyChanged
    {
        private BitmapImage _thumbnail;

        /// <summary>
        /// Gets or sets the conference name.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Gets or sets the conference description.
        /// </summary>
        public string Description { get; set; }
        
        /// <summary>
        /// Gets or sets the conference website URL.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the remote conference thumbnail URL.
        /// </summary>
        public string ThumbnailUrl { get; set; }
        
        /// <summary>
        /// Gets or sets the conference location.
        /// </summary>
        public string Location { get; set; }
        
        /// <summary>
        /// Gets or sets the conference start date.
        /// </summary>
        public DateTime? StartDate { get; set; }
        
        /// <summary>
        /// Gets or sets the conference end date.
        /// </summary>
        public DateTime? EndDate { get; set; }
        
        /// <summary>
        /// Gets or sets the subscriber discount URL, if available.
        /// </summary>
        public string SubscriberDiscountUrl { get; set; }
        
        /// <summary>
        /// Gets or sets the data sources for this conference.
        /// </summary>
        public string[] Sources { get; set; }
        
        /// <summary>
        /// Gets whether a subscriber discount is available.
        /// </summary>
        [JsonIgnore]
        public bool HasSubscriberDiscount => !string.IsNullOrEmpty(SubscriberDiscountUrl);
        
        /// <summary>
        /// Gets a formatted date range string for display.
        /// </summary>
        [JsonIgnore]
        public string DateRange
        {
            get
            {
                // Without a start date nothing is shown, even if an end date exists.
                if (!StartDate.HasValue)
                    return string.Empty;
                    
                DateTime start = StartDate.Value;
                // A missing end date is treated as a one-day event.
                DateTime end = EndDate ?? start;
                
                // Compares full DateTime values, so equal dates with different times of day still
                // show as a range.
                if (start == end)
                    return $"{start:MMM d, yyyy}";
                    
                // The year is written once when both ends share it, for example "Mar 3 - Mar 5,
                // 2025".
                if (start.Year == end.Year)
                    return $"{start:MMM d} - {end:MMM d, yyyy}";
                    
                return $"{start:MMM d, yyyy} - {end:MMM d, yyyy}";
            }
        }

        /// <summary>Cached conference thumbnail shared across cards and overlay surfaces.</summary>
        [JsonIgnore]
        public BitmapImage Thumbnail
        {
            get => _thumbnail;
            internal set
            {
                // Skips the change notification when the same image is assigned again, avoiding
                // redundant rebinding on every card.
                if (ReferenceEquals(_thumbnail, value))
                    return;
                _thumbnail = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>Persisted conference feed snapshot.</summary>
    internal sealed class EventCatalog
    {
        public int Version { get; set; }
        public System.Collections.Generic.List<ConferenceEvent> Events { get; set; }
    }

    /// <summary>Outcome of a conference feed refresh.</summary>
    internal sealed class EventFeedResult
    {
        /// <summary>
        /// Starts empty so readers never meet a null list.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<ConferenceEvent> Events { get; set; } =
            Array.Empty<ConferenceEvent>();
        internal bool IsCached { get; set; }
        internal bool IsStale { get; set; }
        internal bool IsUnavailable { get; set; }
        internal string Message { get; set; }
        internal DateTimeOffset? LastSuccessfulRefreshUtc { get; set; }
    }
}

/*
 * Holds one news article whose shown fields raise PropertyChanged when they change, so a refresh
 * can update a displayed post in place.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace StartScreen.Models
{
    /// <summary>One article of a news feed. A refresh updates a shown post in place, so every property notifies.</summary>
    public sealed class NewsPost : INotifyPropertyChanged
    {
        private string _title;
        private string _summary;
        private DateTime _publishDate;
        private string _source;
        private string _toolTip;
        private bool _hasDescription;
        private bool _isPinned;

        public string Title { get => _title; set => Set(ref _title, value); }
        public string Summary { get => _summary; set => Set(ref _summary, value); }
        /// <summary>
        /// A plain auto-property: changing the URL of a shown post raises no notification.
        /// </summary>
        public string Url { get; set; }
        /// <summary>UTC publication time.</summary>
        public DateTime PublishDate { get => _publishDate; set => Set(ref _publishDate, value); }
        public string Source { get => _source; set => Set(ref _source, value); }
        public string ToolTip { get => _toolTip; set => Set(ref _toolTip, value); }
        public bool HasDescription { get => _hasDescription; set => Set(ref _hasDescription, value); }
        public bool IsPinned { get => _isPinned; set => Set(ref _isPinned, value); }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values return early, so a refresh that sets the same values raises nothing.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

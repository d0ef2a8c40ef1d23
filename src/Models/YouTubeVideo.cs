using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;

namespace StartScreen.Models
{
    /// <summary>One video of the Visual Studio channel. A refresh updates a shown card in place, so it notifies.</summary>
    public sealed class YouTubeVideo : INotifyPropertyChanged
    {
        private string _title;
        private DateTime _publishDate;
        private BitmapImage _thumbnail;

        public string Title { get => _title; set => Set(ref _title, value); }
        public string Url { get; set; }
        /// <summary>UTC publication time.</summary>
        public DateTime PublishDate { get => _publishDate; set => Set(ref _publishDate, value); }
        public string ThumbnailUrl { get; set; }

        /// <summary>Loaded on demand for visible cards; never cached with the feed.</summary>
        [JsonIgnore]
        public BitmapImage Thumbnail { get => _thumbnail; internal set => Set(ref _thumbnail, value); }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

/*
 * Plain data for one cached feed item: title, summary, link, publish date, source and whether the
 * item had its own description.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.VisualStudio.Shell;

namespace StartScreen.Models
{
    internal class FeedCacheEntry
    {
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Url { get; set; }
        public DateTime PublishDate { get; set; }
        public string Source { get; set; }
        public bool HasDescription { get; set; }
    }
}

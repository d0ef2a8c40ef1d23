using System.Collections.Generic;

namespace StartScreen.Models
{
    /// <summary>
    /// What's New items grouped by area, with a status line when some or all could not be shown.
    /// </summary>
    internal sealed class WhatsNewContent
    {
        public IReadOnlyList<WhatsNewArea> Areas { get; set; }
        public string Status { get; set; }
    }

    internal sealed class WhatsNewArea
    {
        public string Area { get; set; }
        public IReadOnlyList<WhatsNewItem> Items { get; set; }
    }

    internal sealed class WhatsNewItem
    {
        public string Title { get; set; }
        public string Description { get; set; }
    }
}

namespace StartScreen.Models.DevHub
{
    /// <summary>A repository label with its color.</summary>
    public sealed class DevHubLabel
    {
        public string Name { get; set; }

        public string Color { get; set; }

        /// <summary>
        /// Never returns null; a label without a name shows as empty text.
        /// </summary>
        public override string ToString() => Name ?? string.Empty;
    }
}

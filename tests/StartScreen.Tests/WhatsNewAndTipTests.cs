/*
 * Reads the shipped What's New content and a temporary folder through WhatsNewService.ReadAsync,
 * and checks that the tip provider gives a stable tip.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StartScreen.Services;
using Xunit;

namespace StartScreen.Tests
{
    public class WhatsNewAndTipTests
    {
        [Fact]
        public async Task ReadAsync_ReadsTheShippedContentThroughTheCultureFallback()
        {
            // The shipped folder is read for de-AT, so its items have to be found through the
            // culture fallback.
            var content = await WhatsNewService.ReadAsync(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WhatsNew"), new CultureInfo("de-AT"));

            Assert.Null(content.Status);
            Assert.Equal(new[] { "Recent projects", "DevHub" }, content.Areas.Select(area => area.Area));
            Assert.Equal(2, content.Areas[0].Items.Count);
            Assert.All(content.Areas.SelectMany(area => area.Items), item => Assert.False(string.IsNullOrWhiteSpace(item.Description)));
        }

        [Fact]
        public async Task ReadAsync_CountsMissingAndInvalidItemsAsFailures()
        {
            using var folder = new TempFolder();
            // Four entries: good.md exists only under en-us, missing.md exists nowhere,
            // ../escape.md points outside the folder, and bad.md exists under fr but has no
            // description.
            folder.Write("index.yml", "files:\n  - good.md\n  - missing.md\n  - ../escape.md\n  - bad.md\n");
            folder.Write("en-us/good.md", "---\narea: Editor\ntitle: Good\ndescription: Shown\n---\nBody");
            folder.Write("fr/bad.md", "---\narea: Editor\ntitle: No description\n---\n");

            // Read as fr-FR, only good.md is expected to load, through the fallback. The other
            // three count as failures and set the status.
            var content = await WhatsNewService.ReadAsync(folder.Path, new CultureInfo("fr-FR"));

            Assert.Equal("Good", content.Areas.Single().Items.Single().Title);
            Assert.Equal("Some What's New items could not be loaded. Reopen the Start Screen to retry.", content.Status);
        }

        [Fact]
        public void GetTipOfTheDay_GivesTheSameTipAllDay()
        {
            ITipProvider provider = new HardCodedTipProvider();
            // Two calls in a row must return the same non-blank tip.
            var tip = provider.GetTipOfTheDay();
            Assert.False(string.IsNullOrWhiteSpace(tip));
            Assert.Equal(tip, provider.GetTipOfTheDay());
        }
    }
}

/*
 * Loads the What's New items listed in a YAML index and returns them grouped by area, along with a
 * status message. ReadAsync first moves to a thread-pool thread. It reads index.yml and builds a
 * list of localized folders to search. For each listed file it takes the first existing copy, and
 * ReadFrontMatter extracts the YAML block between the two "---" lines. Each item's area, title and
 * description are read from that block. If an item fails with an I/O, access, data or YAML error,
 * the error is logged and counted, and the remaining items still load.
 */
using Microsoft.VisualStudio.Threading;
using StartScreen.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace StartScreen.Services
{
    /// <summary>
    /// Reads local What's New items and returns them grouped by area together with a load status.
    /// </summary>
    internal static class WhatsNewService
    {
        /// <summary>
        /// Shape of index.yml: only the "files" list is read, and other keys are ignored by the
        /// deserializer.
        /// </summary>
        private sealed class ContentIndex
        {
            [YamlMember(Alias = "files")]
            public List<string> Files { get; set; }
        }

        /// <summary>
        /// Front-matter fields of one item; all three must be non-blank for the item to be kept.
        /// </summary>
        private sealed class ItemMetadata
        {
            [YamlMember(Alias = "area")]
            public string Area { get; set; }

            [YamlMember(Alias = "title")]
            public string Title { get; set; }

            [YamlMember(Alias = "description")]
            public string Description { get; set; }
        }

        /// <summary>
        /// Errors while reading or parsing index.yml are not caught here and reach the caller; only
        /// per-item errors are absorbed.
        /// </summary>
        internal static async Task<WhatsNewContent> ReadAsync(
            string contentDirectory,
            CultureInfo culture,
            CancellationToken token = default)
        {
            // alwaysYield forces the file reads below off the calling thread, even if that thread
            // is already a pool thread.
            await TaskScheduler.Default.SwitchTo(alwaysYield: true);
            token.ThrowIfCancellationRequested();

            // Duplicate keys in any YAML document raise a YamlException instead of the last value
            // silently winning.
            var deserializer = new DeserializerBuilder()
                .IgnoreUnmatchedProperties()
                .WithDuplicateKeyChecking()
                .Build();
            var index = deserializer.Deserialize<ContentIndex>(
                File.ReadAllText(Path.Combine(contentDirectory, "index.yml")));
            if (index?.Files == null)
            {
                throw new InvalidDataException("The What's New index has no file list.");
            }

            var directories = new List<string>();
            // Walks from the requested culture up through its parents and stops at the invariant
            // culture, whose name is empty. For example, fr-CA gives fr-CA, then fr, then the
            // en-us fallback below.
            for (var current = culture; !string.IsNullOrEmpty(current.Name); current = current.Parent)
            {
                directories.Add(Path.Combine(contentDirectory, current.Name));
            }
            directories.Add(Path.Combine(contentDirectory, "en-us"));

            var areas = new List<WhatsNewArea>();
            var itemsByArea = new Dictionary<string, List<WhatsNewItem>>(StringComparer.Ordinal);
            var failures = 0;

            foreach (var file in index.Files)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // GetFileName equals the whole name only when it has no directory part, so
                    // "sub/a.md" or "../a.md" is rejected and lookups cannot leave the content
                    // folders.
                    if (string.IsNullOrWhiteSpace(file) ||
                        Path.GetFileName(file) != file ||
                        !string.Equals(Path.GetExtension(file), ".md", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("The What's New index contains an invalid file name.");
                    }

                    // Folders are tried in fallback order, so a more specific culture's copy hides
                    // less specific ones.
                    var path = directories.Select(directory => Path.Combine(directory, file))
                                         .FirstOrDefault(File.Exists)
                               ?? throw new FileNotFoundException("The localized What's New item is missing.", file);
                    var metadata = deserializer.Deserialize<ItemMetadata>(ReadFrontMatter(path, token));
                    // A front-matter block with no content deserializes to null, which the
                    // null-conditional check turns into an invalid item.
                    if (string.IsNullOrWhiteSpace(metadata?.Area) ||
                        string.IsNullOrWhiteSpace(metadata.Title) ||
                        string.IsNullOrWhiteSpace(metadata.Description))
                    {
                        throw new InvalidDataException("The What's New item requires an area, title and description.");
                    }

                    var areaName = metadata.Area.Trim();
                    // Items with the same trimmed area (compared case-sensitively) share one list,
                    // and areas appear in the order first seen in the index.
                    if (!itemsByArea.TryGetValue(areaName, out var items))
                    {
                        items = new List<WhatsNewItem>();
                        itemsByArea.Add(areaName, items);
                        areas.Add(new WhatsNewArea { Area = areaName, Items = items });
                    }
                    items.Add(new WhatsNewItem { Title = metadata.Title.Trim(), Description = metadata.Description.Trim() });
                }
                catch (Exception error) when (
                    error is IOException || error is UnauthorizedAccessException || error is InvalidDataException || error is YamlException)
                {
                    await error.LogAsync();
                    failures++;
                }
            }

            token.ThrowIfCancellationRequested();
            // A partial-failure message takes priority over the empty message; null means
            // everything loaded.
            return new WhatsNewContent
            {
                Areas = areas,
                Status = failures > 0
                    ? "Some What's New items could not be loaded. Reopen the Start Screen to retry."
                    : areas.Count == 0 ? "No What's New items are available for this installation." : null,
            };
        }

        /// <summary>
        /// Returns the text between an opening "---" first line and the next "---" line; leading
        /// and trailing spaces around the markers are ignored.
        /// </summary>
        private static string ReadFrontMatter(string path, CancellationToken token)
        {
            using var reader = new StreamReader(path);
            // An empty file yields null here, which also fails the marker test.
            if (reader.ReadLine()?.Trim() != "---")
            {
                throw new InvalidDataException("The What's New item has no YAML front matter.");
            }

            var yaml = new StringBuilder();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                token.ThrowIfCancellationRequested();
                if (line.Trim() == "---")
                {
                    return yaml.ToString();
                }

                // The limit counts characters already collected, including line breaks, plus the
                // next line, so the metadata stays at most 64K characters.
                if (yaml.Length + line.Length > 64 * 1024)
                {
                    throw new InvalidDataException("The What's New metadata is too large.");
                }
                yaml.AppendLine(line);
            }

            // Reached when the file ends before a closing marker.
            throw new InvalidDataException("The What's New YAML front matter is incomplete.");
        }
    }
}

/*
 * Lets the user add tags to or remove tags from a fixed, non-empty set of projects. Tag choices
 * come from the view model's available tags when adding and from the selected projects' own tags
 * when removing. Applying hands the chosen names and any typed text to the view model, and the
 * dialog closes only when it reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using StartScreen.Models;

namespace StartScreen.ToolWindows
{
    public partial class WorkspaceOrganizationDialog : DialogWindow
    {
        public sealed class TagChoice
        {
            public TagChoice(string name) { Name = name; }
            public string Name { get; }
            public bool IsSelected { get; set; }
        }
        private readonly StartScreenViewModel _viewModel;
        private readonly IReadOnlyList<MruItem> _tagTargets;
        private readonly bool _removeTags;

        internal WorkspaceOrganizationDialog(StartScreenViewModel viewModel, IReadOnlyList<MruItem> items, bool remove)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            // The items are copied to an array, so later changes to the caller's list do not
            // change which projects are edited.
            _tagTargets = items?.ToArray() ?? throw new ArgumentNullException(nameof(items));
            if (_tagTargets.Count == 0)
                throw new ArgumentException("Select at least one project to edit its tags.", nameof(items));
            _removeTags = remove;
            _viewModel.BeginTagEdit();
            InitializeComponent();
            DataContext = viewModel;
            Title = remove ? "Remove project tags" : "Add project tags";
            NewTagsPanel.Visibility = remove ? Visibility.Collapsed : Visibility.Visible;
            ApplyTagsButton.Content = remove ? "Remove tags" : "Add tags";
            var projects = items.Count == 1 ? "1 project" : $"{items.Count} projects";
            BulkTagSummary.Text = remove ? "Remove tags from " + projects + "."
                : "Add tags to " + projects + ". Existing tags are kept.";
            // Choices are deduplicated and sorted case-insensitively, so tags differing only in
            // case appear once.
            TagChoices.ItemsSource = (remove ? _tagTargets.SelectMany(item => item.Tags)
                : viewModel.AvailableWorkspaceTags)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Select(name => new TagChoice(name)).ToArray();
        }

        private void ApplyTags_Click(object sender, RoutedEventArgs e)
        { VsTaskLibraryHelper.FileAndForget(ApplyTagsAsync(), nameof(WorkspaceOrganizationDialog)); }

        private async Task ApplyTagsAsync()
        {
            // Disabling the button blocks a second submission while the change is awaited; the
            // finally block re-enables it if the dialog stays open.
            ApplyTagsButton.IsEnabled = false;
            try
            {
                // Example: selecting web and api with typed text tools gives "web, api, tools"; in
                // remove mode an empty entry is appended instead of the text box contents.
                var tagText = string.Join(", ", TagChoices.Items.Cast<TagChoice>()
                    .Where(choice => choice.IsSelected).Select(choice => choice.Name)
                    .Append(_removeTags ? "" : BulkTagText.Text));
                if (await _viewModel.ChangeWorkspaceTagsAsync(_tagTargets, tagText, _removeTags)) Close();
            }
            finally
            {
                ApplyTagsButton.IsEnabled = true;
            }
        }

        private void CloseDialog_Click(object sender, RoutedEventArgs e) => Close();
    }
}

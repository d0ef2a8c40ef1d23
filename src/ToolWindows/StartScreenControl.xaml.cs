/*
 * Code-behind for the start screen tool window. It binds to the view model, keeps the two DevHub
 * activity lists in step with the DevHub view model's filters and items, and turns clicks,
 * right-clicks and Enter on cards into view-model calls. A right-click first sets the view model's
 * current menu subject, then shows a command-table context menu at the mouse's screen point, and
 * the menu's commands read that subject back. Refresh, mark-seen and pin buttons start view-model
 * work that is not awaited; FileAndForget reports its failures.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using StartScreen.Commands;
using StartScreen.Models.DevHub;
using StartScreen.Models;
using StartScreen.Services;
using StartScreen.ToolWindows.Controls;

namespace StartScreen.ToolWindows
{
    public partial class StartScreenControl : UserControl
    {
        /// <summary>
        /// Wrappers over the two list controls. Each Show call replaces what a list displays, and
        /// ClearInactiveItems runs on both while the control is hidden.
        /// </summary>
        private readonly DevHubActivityList _myWorkList;
        private readonly DevHubActivityList _incomingList;

        internal StartScreenControl(StartScreenViewModel viewModel)
        {
            ViewModel = viewModel;
            // Must run before the wrappers below are built, because MyWorkList and IncomingList
            // are the controls it creates.
            InitializeComponent();
            DataContext = viewModel;
            _myWorkList = new DevHubActivityList(MyWorkList);
            _incomingList = new DevHubActivityList(IncomingList);
            // Any DevHub property change, or a change to either item collection, redraws both
            // lists with the current kind, attention flag and items.
            viewModel.DevHub.PropertyChanged += (sender, e) => ShowDevHubLists();
            ((INotifyCollectionChanged)viewModel.DevHub.MyWorkItems).CollectionChanged += (sender, e) => ShowDevHubLists();
            ((INotifyCollectionChanged)viewModel.DevHub.IncomingItems).CollectionChanged += (sender, e) => ShowDevHubLists();
            IsVisibleChanged += (sender, e) =>
            {
                // Hidden lists let go of their cards while the window is away.
                if (!IsVisible)
                {
                    _myWorkList.ClearInactiveItems();
                    _incomingList.ClearInactiveItems();
                }
            };
            // Draws the lists once for what the view model already holds, since no change event
            // has fired yet.
            ShowDevHubLists();
        }

        internal StartScreenViewModel ViewModel { get; }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link opens through the command service, and marking the event handled stops it
            // from being processed any further.
            VsCommandService.OpenUrl(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void ShowDevHubLists()
        {
            var devHub = ViewModel.DevHub;
            _myWorkList.Show(devHub.MyWorkKind, devHub.MyWorkAttention, devHub.MyWorkItems);
            // The incoming list has no attention filter, so it always receives false.
            _incomingList.Show(devHub.IncomingKind, false, devHub.IncomingItems);
        }

        /// <summary>
        /// The filter buttons carry a DevHubWorkItemKind member name as a string in Tag. Enum.Parse
        /// turns it into the value and throws if the text names no member.
        /// </summary>
        private static DevHubWorkItemKind KindOf(object sender) =>
            (DevHubWorkItemKind)Enum.Parse(typeof(DevHubWorkItemKind), (string)((FrameworkElement)sender).Tag);

        private void MyWorkFilter_Click(object sender, RoutedEventArgs e) =>
            ViewModel.DevHub.SetMyWorkFilter(KindOf(sender), ViewModel.DevHub.MyWorkAttention);

        /// <summary>
        /// Flips only the attention flag and keeps the chosen kind.
        /// </summary>
        private void Attention_Click(object sender, RoutedEventArgs e) =>
            ViewModel.DevHub.SetMyWorkFilter(ViewModel.DevHub.MyWorkKind, !ViewModel.DevHub.MyWorkAttention);

        private void IncomingFilter_Click(object sender, RoutedEventArgs e) => ViewModel.DevHub.SetIncomingFilter(KindOf(sender));

        private void DevHubItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The subject must be set before the menu is shown, because the menu's commands read
            // DevHubWorkItemMenu.Current.
            ViewModel.SetDevHubMenu((DevHubWorkItem)((FrameworkElement)sender).DataContext);
            ShowContextMenu(PackageIds.DevHubWorkItemMenu, MousePoint(sender, e));
        }

        /// <summary>The menu acts on the selected projects when the clicked one is among them.</summary>
        private void RecentItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var item = (MruItem)((FrameworkElement)sender).DataContext;
            // Each time group has its own ListBox, so the selected items of every ListBox under
            // RecentGroupsList are gathered into one list.
            var selection = Descendants<ListBox>(RecentGroupsList).SelectMany(list => list.SelectedItems.Cast<MruItem>()).ToList();
            // MousePoint is read synchronously, while the event arguments are still current, and
            // it also marks the event handled before the asynchronous work starts.
            ShowRecentMenuAsync(item, selection, MousePoint(sender, e)).FileAndForget(nameof(StartScreenControl));
        }

        private async Task ShowRecentMenuAsync(MruItem item, IReadOnlyList<MruItem> selection, Point point)
        {
            // Setting the subject may leave the main thread to look up worktrees, so the menu is
            // shown only after it is set and the code has switched back.
            await ViewModel.SetRecentMenuAsync(item, selection);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            ShowContextMenu(PackageIds.MruItemMenu, point);
        }

        private static Point MousePoint(object sender, MouseButtonEventArgs e)
        {
            // Marking the right-click handled stops the routed event from bubbling further.
            e.Handled = true;
            // Converts the click position, taken relative to the clicked element, into screen
            // coordinates, which is what the shell menu needs.
            return ((Visual)sender).PointToScreen(e.GetPosition((IInputElement)sender));
        }

        private static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first: each match is yielded before its own descendants, and the search
            // continues inside a match, so nested ListBoxes are found too.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) yield return match;
                foreach (var descendant in Descendants<T>(child)) yield return descendant;
            }
        }

        /// <summary>Shows a menu of the command table at a screen point; its commands read the menu's Current context.</summary>
        private static void ShowContextMenu(int menuId, Point point)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var shell = (IVsUIShell)Package.GetGlobalService(typeof(SVsUIShell));
            var group = PackageGuids.StartScreen;
            // POINTS holds shorts, so the screen coordinates are cut to short. If the shell
            // service is null, no menu is shown.
            shell?.ShowContextMenu(0, ref group, menuId, new[] { new POINTS { x = (short)point.X, y = (short)point.Y } }, null);
        }

        private void RefreshFeedback_Click(object sender, RoutedEventArgs e) =>
            ViewModel.RefreshFeedbackAsync().FileAndForget(nameof(StartScreenControl));

        private void RefreshEvents_Click(object sender, RoutedEventArgs e) =>
            ViewModel.Events.ActivateTabAsync(force: true).FileAndForget(nameof(StartScreenControl));

        private void RefreshNews_Click(object sender, RoutedEventArgs e) => ViewModel.News.StartRefresh(force: true);

        private void NewsSeen_Click(object sender, RoutedEventArgs e) =>
            ViewModel.News.MarkBlogsAsSeenAsync().FileAndForget(nameof(StartScreenControl));

        private void PinNews_Click(object sender, RoutedEventArgs e) =>
            ViewModel.News.ToggleNewsPinAsync(((FrameworkElement)sender).DataContext as NewsPost).FileAndForget(nameof(StartScreenControl));

        private void RefreshVideos_Click(object sender, RoutedEventArgs e) => ViewModel.Videos.StartRefresh(force: true);

        private void VideosSeen_Click(object sender, RoutedEventArgs e) =>
            ViewModel.Videos.MarkVideosAsSeenAsync().FileAndForget(nameof(StartScreenControl));

        /// <summary>Makes a card clickable as a whole, while buttons and links inside it keep their own clicks.</summary>
        private void Card_Loaded(object sender, RoutedEventArgs e)
        {
            var border = (Border)sender;
            // Loaded can fire again when a card re-enters the tree; the gesture stored in Tag
            // keeps the handlers from being attached a second time.
            if (border.Tag is CardClickGesture) return;
            var gesture = CardInteractionHelper.TrackPress(border);
            border.Tag = gesture;
            border.MouseEnter += (s, args) => CardInteractionHelper.UpdateHighlight(border);
            border.MouseLeave += (s, args) => CardInteractionHelper.UpdateHighlight(border);
            border.GotKeyboardFocus += (s, args) => CardInteractionHelper.UpdateHighlight(border);
            border.LostKeyboardFocus += (s, args) => CardInteractionHelper.UpdateHighlight(border);
            border.MouseLeftButtonUp += (s, args) =>
            {
                // The card opens only when CompleteClick accepts this release against the press
                // that TrackPress recorded for the same border.
                if (CardInteractionHelper.CompleteClick(gesture, border, args)) OpenCard(border.DataContext);
            };
            border.KeyDown += (s, args) =>
            {
                if (args.Key == Key.Enter) OpenCard(border.DataContext);
            };
        }

        private void OpenCard(object item)
        {
            // Conference, feedback, news and video cards open their Url. Recent projects and
            // DevHub items go through the view model. Any other item type is ignored.
            switch (item)
            {
                case ConferenceEvent conference: VsCommandService.OpenUrl(conference.Url); break;
                case FeedbackTicket ticket: VsCommandService.OpenUrl(ticket.Url); break;
                case NewsPost post: VsCommandService.OpenUrl(post.Url); break;
                case YouTubeVideo video: VsCommandService.OpenUrl(video.Url); break;
                // A recent project opens only when no modifier key is held. With Ctrl or Shift
                // down, no case matches and nothing happens here.
                case MruItem project when Keyboard.Modifiers == ModifierKeys.None:
                    ViewModel.OpenRecentAsync(project).FileAndForget(nameof(StartScreenControl));
                    break;
                case DevHubWorkItem work: ViewModel.OpenDevHubItemAsync(work).FileAndForget(nameof(StartScreenControl)); break;
            }
        }
    }
}

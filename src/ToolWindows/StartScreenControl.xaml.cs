using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.VisualStudio.Shell;
using StartScreen.Models;
using StartScreen.ToolWindows.Controls;

namespace StartScreen.ToolWindows
{
    public partial class StartScreenControl : UserControl
    {
        internal StartScreenControl(StartScreenViewModel viewModel)
        {
            ViewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;
        }

        internal StartScreenViewModel ViewModel { get; }

        internal static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            OpenUrl(e.Uri.AbsoluteUri);
            e.Handled = true;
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
            if (border.Tag is CardClickGesture) return;
            var gesture = CardInteractionHelper.TrackPress(border);
            border.Tag = gesture;
            border.MouseEnter += (s, args) => CardInteractionHelper.UpdateHighlight(border);
            border.MouseLeave += (s, args) => CardInteractionHelper.UpdateHighlight(border);
            border.GotKeyboardFocus += (s, args) => CardInteractionHelper.UpdateHighlight(border);
            border.LostKeyboardFocus += (s, args) => CardInteractionHelper.UpdateHighlight(border);
            border.MouseLeftButtonUp += (s, args) =>
            {
                if (CardInteractionHelper.CompleteClick(gesture, border, args)) OpenCard(border.DataContext);
            };
            border.KeyDown += (s, args) =>
            {
                if (args.Key == Key.Enter) OpenCard(border.DataContext);
            };
        }

        private void OpenCard(object item)
        {
            switch (item)
            {
                case ConferenceEvent conference: OpenUrl(conference.Url); break;
                case FeedbackTicket ticket: OpenUrl(ticket.Url); break;
                case NewsPost post: OpenUrl(post.Url); break;
                case YouTubeVideo video: OpenUrl(video.Url); break;
            }
        }
    }
}

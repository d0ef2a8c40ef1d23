/*
 * Detects clicks on a card Border that land on the card itself rather than on a nested button,
 * hyperlink or menu item, and sets the card's hover or focus background. TrackPress hooks the
 * border so that a press starts a CardClickGesture, and leaving the border, unloading, a data
 * context change or losing mouse capture cancels it. CompleteClick is then called on release to
 * decide whether the press became a click. Both steps use IsCardSurface, which walks up from the
 * hit element to the border.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using VsColors = Microsoft.VisualStudio.PlatformUI.EnvironmentColors;

namespace StartScreen.ToolWindows.Controls
{
    internal static class CardInteractionHelper
    {
        /// <summary>
        /// Callers keep the returned gesture and pass it to CompleteClick on release; the handlers
        /// stay attached for as long as the border lives.
        /// </summary>
        internal static CardClickGesture TrackPress(Border border)
        {
            var gesture = new CardClickGesture();
            // handledEventsToo makes presses count even when a child control has already marked
            // the event handled.
            border.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((sender, e) =>
                gesture.Begin(e.ChangedButton, IsCardSurface(border, e.OriginalSource as DependencyObject))), handledEventsToo: true);
            border.MouseLeave += (sender, e) => gesture.Cancel();
            border.Unloaded += (sender, e) => gesture.Cancel();
            border.DataContextChanged += (sender, e) => gesture.Cancel();
            border.LostMouseCapture += (sender, e) => gesture.Cancel();
            return gesture;
        }

        internal static bool IsCardSurface(Border border, DependencyObject source)
        {
            // Walks up from the hit element; reaching null means the source was not inside this
            // border at all.
            while (source != null && source != border)
            {
                if (source is ButtonBase || source is Hyperlink || source is MenuItem)
                {
                    return false;
                }

                // Content elements such as Hyperlink are not visuals, so their parent comes from
                // ContentOperations or their logical Parent; visuals use the visual tree and
                // anything else the logical tree.
                source = source is ContentElement content
                    ? ContentOperations.GetParent(content) ?? (content as FrameworkContentElement)?.Parent
                    : source is Visual || source is System.Windows.Media.Media3D.Visual3D
                        ? VisualTreeHelper.GetParent(source)
                        : LogicalTreeHelper.GetParent(source);
            }

            return source == border;
        }

        internal static bool CompleteClick(CardClickGesture gesture, Border border, MouseButtonEventArgs e)
        {
            Point point = e.GetPosition(border);
            // The bounds check rejects a release outside the border, for example after dragging
            // out while mouse capture is held.
            bool cardSurface = new Rect(border.RenderSize).Contains(point) && IsCardSurface(border, e.OriginalSource as DependencyObject);
            return gesture.Complete(e.ChangedButton, cardSurface);
        }

        internal static void UpdateHighlight(Border border)
        {
            SetHighlight(
                border,
                border.IsMouseOver,
                border.IsKeyboardFocusWithin,
                VsColors.CommandBarMouseOverBackgroundBeginBrushKey);
        }

        internal static void SetHighlight(Border border, bool isMouseOver, bool isKeyboardFocusWithin, object resourceKey)
        {
            // A resource reference lets the brush follow theme changes; clearing the value
            // restores the style or default background.
            if (isMouseOver || isKeyboardFocusWithin)
            {
                border.SetResourceReference(Border.BackgroundProperty, resourceKey);
            }
            else
            {
                border.ClearValue(Border.BackgroundProperty);
            }
        }
    }
}

using System.Windows.Input;

namespace StartScreen.ToolWindows.Controls
{
    /// <summary>
    /// A whole-card chooser cannot reuse <see cref="object.ReferenceEquals"/>:
    /// WPF hit testing may report a TextBlock glyph run rather than the card.
    /// This gesture records the left press and proves that a release remains on
    /// the same surface before the host activates its existing project path.
    /// </summary>
    internal sealed class CardClickGesture
    {
        private bool _pressedHere;

        internal void Begin(MouseButton button, bool isCardSurface)
        {
            // Any press other than a left press on the card surface clears an earlier pending
            // press.
            _pressedHere = button == MouseButton.Left && isCardSurface;
        }

        internal bool Complete(MouseButton button, bool isCardSurface)
        {
            bool activate = _pressedHere && button == MouseButton.Left
                && isCardSurface;
            // Every release ends the gesture, so one press never activates twice.
            Cancel();
            return activate;
        }

        internal void Cancel() => _pressedHere = false;
    }
}

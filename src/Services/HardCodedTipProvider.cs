/*
 * Supplies a tip-of-the-day string by choosing one entry from a fixed in-code list of editor
 * keyboard-shortcut and productivity tips, keyed to the local calendar day so that every call on
 * the same day returns the same text. Nothing changes after the type is initialized, and no call
 * order is required, because the single method reads only the static array and the clock.
 */
using System;

namespace StartScreen.Services
{
    /// <summary>
    /// List-backed implementation of ITipProvider that keeps no per-instance state, so any number
    /// of instances return identical results.
    /// </summary>
    public sealed class HardCodedTipProvider : ITipProvider
    {
        /// <summary>
        /// Static and readonly, so every instance shares this array and its reference can't be
        /// reassigned. Entry order matters because GetTipOfTheDay maps each day to a position, so
        /// inserting, removing or reordering entries changes which tip appears on a given date. The
        /// array holds 54 entries and must stay non-empty, since its length is the modulo divisor.
        /// </summary>
        private static readonly string[] Tips =
        {
            "Press Ctrl+Q to quickly search menus, options, and commands in Visual Studio.",
            "Use Ctrl+T to navigate to any file, type, or member in your solution.",
            "Press Ctrl+. to trigger Quick Actions and refactorings on the current line.",
            "Hold Ctrl and click a symbol to navigate to its definition (Go To Definition).",
            "Press Ctrl+Shift+F to search across all files in your solution.",
            "Press F12 to go to the definition of the symbol under the caret.",
            "Press Ctrl+F12 to find all references to the symbol at the caret.",
            "Press Ctrl+F to quickly find in the current document. Press Ctrl+H to find and replace.",
            "Press Ctrl+-(minus) to navigate backward to your last caret position. Press Ctrl+Shift+-(minus) to navigate forward.",
            "Press Ctrl+G to go to a specific line number in the current document.",
            "Press Ctrl+] to jump to the matching brace or bracket.",
            "Press Alt+F6 to return to the most recent tool window. Press Esc to return focus to the editor.",
            "Press Ctrl+Tab to navigate through open document windows and tool windows.",
            "Press Ctrl+M, G in an MVC controller action method to open the relevant View file.",
            "Press Shift+Alt+C to quickly add a new class to the current folder or project.",
            "Press Ctrl+Enter to insert a new blank line above the current line without moving the caret.",
            "Press Ctrl+R, G to remove and sort using statements in the current file.",
            "Press Ctrl+K, C to comment selected code. Press Ctrl+K, U to uncomment it.",
            "Press Ctrl+D to duplicate the current line or selection.",
            "Press Ctrl+L to cut the entire current line to the clipboard.",
            "Press Ctrl+Shift+L to delete the current line without copying it to the clipboard.",
            "Press Ctrl+Shift+V to cycle through the clipboard ring and paste previous entries.",
            "Press Ctrl+Backspace to delete the word to the left of the cursor. Ctrl+Delete deletes to the right.",
            "Press Alt+Up/Down arrow to move the current line or selected lines up or down.",
            "Press Shift+Alt+Enter to toggle full screen mode for maximum code viewing space.",
            "Use Alt+mouse drag to create a box selection for editing multiple lines at once.",
            "Press Shift+Alt+= to expand the selection. Press Shift+Alt+- to contract it.",
            "Press Ctrl+K, D to format the entire document. Press Ctrl+K, F to format just the selection.",
            "Press Ctrl+Shift+U to make the selected text uppercase. Press Ctrl+U for lowercase.",
            "Press Ctrl+Shift+Space to display parameter info for the current method overload.",
            "Hold Ctrl to make IntelliSense tooltips semi-transparent so you can see the code behind them.",
            "Press Alt+F12 to peek at a definition inline without leaving your current file.",
            "Type 'for' and press Tab twice to insert a for loop snippet. Use 'forr' for a reverse loop.",
            "Press Ctrl+. on a 'for' keyword to convert between for and foreach loops.",
            "Press Ctrl+. on an 'if' keyword to convert between if-else chains and switch statements.",
            "Press Ctrl+. on unreachable (faded) code and choose 'Remove unused code' to clean it up.",
            "Press Ctrl+R, R to rename a symbol and update all references across your solution.",
            "Press Ctrl+. on a type to move it to a matching file name with Move Type To New File.",
            "Press Ctrl+M, O to collapse all code to definitions for a quick overview of the file.",
            "Press Ctrl+M, M to toggle the expansion of the current region or code block.",
            "Press Ctrl+M, H to hide the current selection. Press Ctrl+M, U to unhide it.",
            "Press Shift+Esc to close the current tool window and return to the editor.",
            "Use the code map (minimap) on the scrollbar to see an outline of your code document.",
            "Ctrl+K, K toggles a bookmark on the current line. Ctrl+K, N/P navigates between bookmarks.",
            "Press Ctrl+R, W to toggle visible whitespace characters in the editor.",
            "Press Ctrl+[, P to filter Solution Explorer to show only files with pending source control changes.",
            "Use Ctrl+; to search in Solution Explorer and quickly locate files and folders.",
            "Enable 'Track Active Item in Solution Explorer' to auto-highlight the file you are editing.",
            "Use the Task List window (Ctrl+\\, T) to see all TODO, HACK, and UNDONE comments in your code.",
            "Press Ctrl+Shift+F9 to delete all breakpoints in your solution at once.",
            "Press Ctrl+Alt+P to split the editor window and view two parts of the same file simultaneously.",
            "Enable 'Preview Selected Items' in Solution Explorer to preview files with a single click.",
            "Hold Ctrl and scroll the mouse wheel to increase or decrease the editor font size.",
            "Use an .editorconfig file to define portable, consistent code style rules across your team.",
        };

        /// <summary>
        /// Returns the same string for every call within one local day and steps to the next entry
        /// the following day, cycling through the list with no randomness or stored state.
        /// </summary>
        public string GetTipOfTheDay()
        {
            // DayOfYear runs from 1 to 366, so the remainder always falls in 0..53 for the 54
            // entries. For example, 1 January gives index 1, day 54 gives index 0, and day 366 of
            // a leap year gives 366 % 54 = 42. The day count wraps back to 1 each January, so the
            // cycle restarts there instead of continuing. DateTime.Now is local time, so the tip
            // changes at local midnight.
            int index = DateTime.Now.DayOfYear % Tips.Length;
            // Thanks to the remainder above, this lookup stays within bounds for any date.
            return Tips[index];
        }
    }
}

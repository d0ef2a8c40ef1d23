/*
 * Copilot session origins with explicit values; no member has the value 1.
 */
namespace StartScreen.Models
{
    internal enum CopilotSessionOrigin
    {
        VisualStudio = 0,
        Cli = 2,
        GitHub = 3
    }
}

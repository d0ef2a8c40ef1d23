/*
 * Holds the extension's identity and display metadata as compile-time constants. OutputLog uses
 * Version in its startup line. Changing Id makes the extension a different package rather than an
 * update.
 */
namespace StartScreen
{
    internal sealed class Vsix
    {
        public const string Id = "StartScreen.2d76ac3d-7ff2-47e1-82d8-e507cf765bbe";
        public const string Name = "Start Screen";
        public const string Description = "A modern start screen for Visual Studio with recent projects, developer news, daily tips, and quick actions.";
        public const string Language = "en-US";
        public const string Version = "2.0.239";
        public const string Author = "Alex Sample";
        public const string Tags = "news, start";
        public const bool IsPreview = false;
    }
}

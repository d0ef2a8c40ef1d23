/*
 * Text styling roles; Inherit is the zero default.
 */
using System.Windows;

namespace StartScreen.ToolWindows
{
    public enum TypographyRole
    {
        Inherit,
        Body,
        Metadata,
        Heading,
        SectionHeading
    }
}

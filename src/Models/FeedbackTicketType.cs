/*
 * Feedback ticket kinds with explicit numbers; Unknown is -1.
 */
namespace StartScreen.Models
{
    public enum FeedbackTicketType
    {
        Unknown = -1,
        Problem = 0,
        Suggestion = 3
    }
}

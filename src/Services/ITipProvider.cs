namespace StartScreen.Services
{
    /// <summary>
    /// Supplies the tip shown on the start screen.
    /// </summary>
    public interface ITipProvider
    {
        string GetTipOfTheDay();
    }
}

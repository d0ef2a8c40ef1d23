/*
 * Sign-in modes for Azure DevOps; Automatic is the zero default.
 */
namespace StartScreen
{
    internal enum AzureDevOpsAuthenticationMode
    {
        Automatic,
        VisualStudio,
        PersonalAccessToken,
        Disconnected
    }
}

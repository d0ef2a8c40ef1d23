/*
 * Carries the signed-in account's identity, display details, provider and host as settable
 * properties. The credential context and the flag for restoration from an account binding are
 * internal, so only code in this assembly can see them.
 */
namespace StartScreen.Models.DevHub
{
    /// <summary>Signed-in account on a DevHub provider.</summary>
    public sealed class DevHubUser
    {
        public string Username { get; set; }

        public string IdentityId { get; set; }

        internal string CredentialContext { get; set; }

        public string AccountBinding { get; set; }

        public string AccountBindingResource { get; set; }

        internal bool RestoredFromAccountBinding { get; set; }

        public string DisplayName { get; set; }

        public string AvatarUrl { get; set; }

        public string ProviderName { get; set; }

        public string Host { get; set; }
    }
}

/*
 * Adds the Copilot pull request reviewer to a GitHub pull request through the REST API. One
 * pattern, shared with Supports, parses the web link. A credential for github.com is fetched from
 * Git and sent as a bearer token in a single POST to the pull request's requested_reviewers
 * endpoint. A refused credential surfaces as UnauthorizedAccessException, and any other failed
 * status as HttpRequestException.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using StartScreen.Helpers;

namespace StartScreen.Services
{
    /// <summary>Asks Copilot to review a GitHub pull request, with the user's credential from Git.</summary>
    internal sealed class CopilotReviewService
    {
        internal const string ReviewerLogin = "copilot-pull-request-reviewer[bot]";
        private static readonly Regex _pullRequest = new Regex(@"^https://github\.com/([^/\s]+)/([^/\s]+)/pull/([1-9][0-9]{0,9})/?$",
            RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        private readonly HttpClient _client;
        private readonly Func<string, CancellationToken, Task<string>> _getCredentialAsync;

        /// <summary>
        /// Both parameters default when null: the client comes from EventService and the credential
        /// lookup from GitHelper.
        /// </summary>
        internal CopilotReviewService(HttpClient client = null, Func<string, CancellationToken, Task<string>> getCredentialAsync = null)
        {
            _client = client ?? EventService.CreateClient();
            _getCredentialAsync = getCredentialAsync ?? ((host, token) => GitHelper.GetCredentialAsync(host, token));
        }

        internal static CopilotReviewService Instance { get; } = new CopilotReviewService();

        /// <summary>Only GitHub pull requests can get a Copilot review.</summary>
        internal static bool Supports(string webUrl) => webUrl != null && _pullRequest.IsMatch(webUrl.Trim());

        internal async Task RequestReviewAsync(string webUrl, CancellationToken cancellationToken)
        {
            var match = _pullRequest.Match(webUrl?.Trim() ?? string.Empty);
            if (!match.Success) throw new NotSupportedException("Copilot reviews can be requested for GitHub pull requests only.");
            // A missing credential ends the request before any network call is made.
            var credential = await _getCredentialAsync("github.com", cancellationToken)
                ?? throw new UnauthorizedAccessException("Git has no credential for github.com. Sign in to GitHub with Git, then try again.");
            // Owner and repository are escaped so that any character the pattern lets through
            // stays inside its own path segment; the number needs no escaping because it is digits
            // only.
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.github.com/repos/" + Uri.EscapeDataString(match.Groups[1].Value) + "/" +
                Uri.EscapeDataString(match.Groups[2].Value) + "/pulls/" + match.Groups[3].Value + "/requested_reviewers")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { reviewers = new[] { ReviewerLogin } }), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
            request.Headers.Accept.ParseAdd("application/vnd.github+json");
            using var response = await _client.SendAsync(request, cancellationToken);
            // 401 and 403 become UnauthorizedAccessException, kept apart from other failures so
            // that a caller can catch them on their own.
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                throw new UnauthorizedAccessException("GitHub refused the Git credential for this pull request (HTTP " + (int)response.StatusCode + ").");
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("GitHub could not request a Copilot review (HTTP " + (int)response.StatusCode + ").");
        }
    }
}

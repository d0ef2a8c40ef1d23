/*
 * Builds a summary of a GitHub or Azure DevOps repository: the number of open pull requests, plus
 * how many of them list the signed-in user as a direct reviewer. FetchAsync checks its input, gets
 * a credential and the caller's identity, and then either routes the read through a keyed shared
 * refresh or calls ReadTotalsAsync directly. ReadTotalsAsync pages through the provider's list,
 * removes duplicate ids, and asks IsRequested about each item. HTTP failures and most exceptions
 * become a summary with an Unavailable or SignInRequired status, but cancellation requested
 * through the caller's token still propagates.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using StartScreen.Helpers;
using StartScreen.Models.DevHub;

namespace StartScreen.Services.DevHub.Providers
{
    /// <summary>Reads bounded repository PR/MR totals without review text or comments.</summary>
    internal static class DevHubRepoSummaryFetcher
    {
        /// <summary>
        /// InvalidateSummaries replaces the whole instance rather than clearing it, and
        /// Interlocked.Exchange makes that swap atomic for concurrent readers of this field.
        /// </summary>
        private static SharedRefresh<DevHubRepoSummary> _summaries = new(null, TimeSpan.FromMinutes(10));
        /// <summary>Forces the next refresh to ignore its short-lived completed result.</summary>
        internal static void InvalidateSummaries() => System.Threading.Interlocked.Exchange(ref _summaries, new SharedRefresh<DevHubRepoSummary>(null, TimeSpan.FromMinutes(10)));

        /// <summary>
        /// Every HTTP request goes through send. gitHub selects the provider's URLs and JSON
        /// shapes. Caching happens only when identityCache and cacheScope are both supplied.
        /// </summary>
        internal static async Task<DevHubRepoSummary> FetchAsync(RemoteRepoIdentifier repo, Func<CancellationToken, Task<DevHubCredential?>> acquireCredential, Func<DevHubCredential, string, CancellationToken, Task<HttpResponseMessage>> send, bool gitHub, CancellationToken cancellationToken, string? signInMessage = null, DevHubIdentityCache? identityCache = null, string? cacheScope = null)
        {
            if (repo is null) throw new ArgumentNullException(nameof(repo));
            cancellationToken.ThrowIfCancellationRequested();
            // The Azure DevOps pull request URL needs a project segment, while the GitHub path
            // never reads Project.
            if (!gitHub && string.IsNullOrEmpty(repo.Project))
            {
                return new DevHubRepoSummary(repo, DevHubRepoSummaryStatus.Unavailable, null, null, "An Azure DevOps project is required.");
            }
            try
            {
                var credential = await acquireCredential(cancellationToken);
                if (credential is null) return new DevHubRepoSummary(repo, DevHubRepoSummaryStatus.SignInRequired, null, null, signInMessage ?? "Sign in to retrieve repository totals.");
                var baseUrl = (repo.BaseUrl ?? ("https://dev.azure.com/" + Uri.EscapeDataString(repo.Owner))).TrimEnd('/');
                // Server installations get api-version 5.0, and the hosted service gets 7.1.
                var apiVersion = repo.IsAzureDevOpsServer ? "5.0" : "7.1";
                var identityUrl = gitHub ? "https://api.github.com/user" : AzureDevOpsDevHubProvider.GetConnectionDataUrl(baseUrl);
                var identity = identityCache is not null
                    ? await identityCache.GetAsync(credential, identityUrl, send, gitHub, cancellationToken)
                    : await GetIdentityAsync(credential, identityUrl, send, gitHub, cancellationToken);
                // Results are shared only when an identity was resolved, a scope was given and the
                // credential has not expired. The key mixes the scope, identity, URLs and
                // repository coordinates so that results stay apart per user and repository.
                if (identityCache is not null && identity is not null && cacheScope is not null && credential.ExpiresOn > DateTimeOffset.UtcNow)
                {
                    var key = DevHubMetadataCache.GetKey(credential, cacheScope + "|" + identityUrl + "|" + identity + "|" + baseUrl + "|" + repo.Owner + "|" + repo.Project + "|" + repo.Repo);
                    // The predicate accepts only Ready results; other statuses come back from the
                    // same call.
                    return await _summaries.RunAsync(key, false, token => ReadTotalsAsync(repo, credential, send, gitHub, identity, baseUrl, apiVersion, token, signInMessage), static result => result.Status == DevHubRepoSummaryStatus.Ready, cancellationToken);
                }
                return await ReadTotalsAsync(repo, credential, send, gitHub, identity, baseUrl, apiVersion, cancellationToken, signInMessage);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                // The filter lets cancellation of the caller's own token escape. Any other
                // exception, including an OperationCanceledException while that token is not
                // cancelled, is logged and reported as Unavailable.
                await ex.LogAsync();
                return new DevHubRepoSummary(repo, DevHubRepoSummaryStatus.Unavailable, null, null, "Repository totals could not be retrieved.");
            }
        }

        private static async Task<DevHubRepoSummary> ReadTotalsAsync(RemoteRepoIdentifier repo, DevHubCredential credential, Func<DevHubCredential, string, CancellationToken, Task<HttpResponseMessage>> send, bool gitHub, string? identity, string baseUrl, string apiVersion, CancellationToken cancellationToken, string? signInMessage)
        {
            try
            {
                // A known identity starts the personal count at 0. Once IsRequested returns null
                // for any item, the count becomes null and stays null for every later page.
                int? requested = identity is null ? null : 0;
                var seen = new HashSet<int>();
                // offset feeds Azure DevOps $skip and page feeds GitHub page. Both advance after
                // each page, but each provider reads only one of them.
                int offset = 0;
                int page = 1;
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var url = gitHub
                        ? "https://api.github.com/repos/" + Uri.EscapeDataString(repo.Owner) + "/" + Uri.EscapeDataString(repo.Repo) + "/pulls?state=open&sort=created&direction=asc&per_page=100&page=" + page
                        : baseUrl + "/" + Uri.EscapeDataString(repo.Project!) + "/_apis/git/repositories/" + Uri.EscapeDataString(repo.Repo!) + "/pullrequests?searchCriteria.status=active&$top=100&$skip=" + offset + "&api-version=" + apiVersion;
                    using var response = await send(credential, url, cancellationToken);
                    // A failing page ends the whole read, and counts gathered from earlier pages
                    // are dropped.
                    if (!response.IsSuccessStatusCode) return Failure(repo, response.StatusCode, signInMessage);
                    using var document = JsonDocument.Parse(await HttpResponseReader.ReadStringAsync(response, cancellationToken));
                    cancellationToken.ThrowIfCancellationRequested();
                    var root = gitHub ? document.RootElement : document.RootElement.GetProperty("value");
                    var count = root.GetArrayLength();
                    // An empty page marks the end. For example, pages of 100 and 37 followed by an
                    // empty page take three requests and report 137.
                    if (count == 0) return new DevHubRepoSummary(repo, DevHubRepoSummaryStatus.Ready, seen.Count, requested, requested is null ? "Personal review requests are unavailable; repository total is complete." : "Direct personal review requests only; team/group requests are excluded.");
                    foreach (var item in root.EnumerateArray())
                    {
                        var id = item.GetProperty(gitHub ? "number" : "pullRequestId").GetInt32();
                        // A repeated id means the pages overlapped, so a count would not be
                        // trustworthy and the summary reports Unavailable instead of a number.
                        if (!seen.Add(id)) return new DevHubRepoSummary(repo, DevHubRepoSummaryStatus.Unavailable, null, null, "PR pagination repeated an item; refresh to retrieve a complete total.");
                        if (requested.HasValue)
                        {
                            var match = IsRequested(item, identity!, gitHub);
                            // From a count of 2, a match of true gives 3, false leaves 2, and null
                            // makes the count null.
                            requested = match is null ? null : requested + (match == true ? 1 : 0);
                        }
                    }
                    // Checked arithmetic turns overflow into OverflowException, which the catch
                    // below reports as Unavailable.
                    offset = checked(offset + count);
                    page = checked(page + 1);
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                await ex.LogAsync();
                return new DevHubRepoSummary(repo, DevHubRepoSummaryStatus.Unavailable, null, null, "Repository totals could not be retrieved.");
            }
        }

        /// <summary>
        /// A 401 means SignInRequired, using the caller's message when one is given. Any other
        /// status, such as 404, yields a message containing "HTTP 404".
        /// </summary>
        private static DevHubRepoSummary Failure(RemoteRepoIdentifier repo, HttpStatusCode status, string? signInMessage) => new(repo, status == HttpStatusCode.Unauthorized ? DevHubRepoSummaryStatus.SignInRequired : DevHubRepoSummaryStatus.Unavailable, null, null, status == HttpStatusCode.Unauthorized ? signInMessage ?? "Repository access requires sign-in." : "Repository totals are unavailable (HTTP " + (int)status + "); check access or retry later.");

        /// <summary>
        /// Returns the GitHub login, the Azure DevOps authenticatedUser id, or the named
        /// identityProperty, with "uuid" handled by the Bitbucket helper. Null stands for a
        /// non-success status, a blank identity, or a logged exception.
        /// </summary>
        internal static async Task<string?> GetIdentityAsync(DevHubCredential credential, string url, Func<DevHubCredential, string, CancellationToken, Task<HttpResponseMessage>> send, bool gitHub, CancellationToken cancellationToken, string? identityProperty = null)
        {
            try
            {
                using var response = await send(credential, url, cancellationToken);
                // Each response is passed to Observe before its status is checked, and caught
                // errors are reported through Failed.
                DevHubActivityRequest.Observe(response);
                if (!response.IsSuccessStatusCode) return null;
                using var document = JsonDocument.Parse(await HttpResponseReader.ReadStringAsync(response, cancellationToken));
                cancellationToken.ThrowIfCancellationRequested();
                var root = gitHub ? document.RootElement : document.RootElement.GetProperty("authenticatedUser");
                var identity = identityProperty == "uuid" ? BitbucketDevHubProvider.GetUserIdentity(root) : root.GetProperty(identityProperty ?? (gitHub ? "login" : "id")).GetString();
                return string.IsNullOrWhiteSpace(identity) ? null : identity;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                await ex.LogAsync();
                DevHubActivityRequest.Failed();
                return null;
            }
        }
        /// <summary>
        /// Returns true for a direct request, false when none of the listed reviewers matches, and
        /// null when the answer cannot be determined.
        /// </summary>
        internal static bool? IsRequested(JsonElement item, string identity, bool gitHub)
        {
            if (string.IsNullOrEmpty(identity)) return null;
            // A missing or non-array reviewer list makes the answer unknown rather than false.
            if (!item.TryGetProperty(gitHub ? "requested_reviewers" : "reviewers", out var reviewers) || reviewers.ValueKind != JsonValueKind.Array) return null;
            var unknown = false;
            foreach (var reviewer in reviewers.EnumerateArray())
            {
                // A reviewer without a string id might be the user, so it marks the result
                // unknown. A later matching reviewer still decides the answer.
                if (!reviewer.TryGetProperty(gitHub ? "login" : "id", out var id) || id.ValueKind != JsonValueKind.String) { unknown = true; continue; }
                if (!string.Equals(id.GetString(), identity, StringComparison.OrdinalIgnoreCase)) continue;
                // On GitHub, a match in requested_reviewers is enough.
                if (gitHub) return true;
                // Include only a direct personal reviewer.
                // Azure DevOps encodes identity-vs-group with IsContainer; a
                // matching group entry is skipped.
                if (!reviewer.TryGetProperty("isContainer", out var group) || group.ValueKind != JsonValueKind.True)
                {
                    // A direct match counts only with a vote of 0, the Azure DevOps value for no
                    // vote yet. A missing or non-integer vote makes the answer unknown.
                    if (!reviewer.TryGetProperty("vote", out var vote) || vote.ValueKind != JsonValueKind.Number || !vote.TryGetInt32(out var voteValue)) return null;
                    return voteValue == 0;
                }
            }
            // When nothing matched, false is returned only if every reviewer had a readable id.
            return unknown ? null : false;
        }
    }
}

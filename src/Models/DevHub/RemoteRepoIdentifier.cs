using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace StartScreen.Models.DevHub
{
    /// <summary>
    /// A GitHub or Azure DevOps repository named by a Git remote. Two remotes of one repository,
    /// https and ssh, give equal identifiers.
    /// </summary>
    public sealed class RemoteRepoIdentifier : IEquatable<RemoteRepoIdentifier>
    {
        private static readonly Regex _scpLike = new Regex(@"^(?:[^@/]+@)?([^:/\s]+):(?!//)(.+)$", RegexOptions.None, TimeSpan.FromSeconds(1));

        private RemoteRepoIdentifier(string host, string owner, string project, string repo, string baseUrl = null)
        {
            Host = host;
            Owner = owner;
            Project = project;
            Repo = repo;
            BaseUrl = baseUrl;
        }

        /// <summary>github.com, dev.azure.com, or the host of an Azure DevOps Server.</summary>
        public string Host { get; }

        /// <summary>The GitHub owner, the Azure DevOps organization, or the server's collection.</summary>
        public string Owner { get; }

        /// <summary>The Azure DevOps project; null on GitHub.</summary>
        public string Project { get; }

        public string Repo { get; }

        /// <summary>The collection URL of an Azure DevOps Server; null for the cloud services.</summary>
        public string BaseUrl { get; }

        public bool IsAzureDevOpsServer => BaseUrl != null;

        public string DisplayName => (Project ?? Owner) + "/" + Repo;

        /// <summary>Host and path of the repository, without scheme or credentials.</summary>
        public override string ToString() =>
            (BaseUrl == null ? Host + "/" + Owner : BaseUrl.Substring(BaseUrl.IndexOf("://", StringComparison.Ordinal) + 3)) +
            (Project == null ? "" : "/" + Project) + "/" + Repo;

        public bool Equals(RemoteRepoIdentifier other) => other != null && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as RemoteRepoIdentifier);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());

        /// <summary>Null for a remote that is neither a GitHub nor an Azure DevOps repository.</summary>
        public static RemoteRepoIdentifier TryParse(string remoteUrl)
        {
            var text = remoteUrl?.Trim() ?? string.Empty;
            string host, path, authority;
            var scp = text.Contains("://") ? Match.Empty : _scpLike.Match(text);
            if (scp.Success)
            {
                host = scp.Groups[1].Value;
                path = scp.Groups[2].Value;
                authority = "https://" + host;
            }
            else if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http" || uri.Scheme == "ssh"))
            {
                host = uri.Host;
                path = uri.AbsolutePath;
                authority = uri.Scheme == "ssh" ? "https://" + host : uri.Scheme + "://" + uri.Authority;
            }
            else
            {
                return null;
            }

            host = host.ToLowerInvariant();
            var segments = Uri.UnescapeDataString(path).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0) return null;
            var last = segments.Length - 1;
            if (segments[last].EndsWith(".git", StringComparison.OrdinalIgnoreCase)) segments[last] = segments[last].Substring(0, segments[last].Length - 4);
            if (segments.Any(string.IsNullOrWhiteSpace)) return null;

            if (host == "github.com" || host == "ssh.github.com" || host == "www.github.com")
                return segments.Length == 2 ? new RemoteRepoIdentifier("github.com", segments[0], null, segments[1]) : null;
            // ssh: v3/organization/project/repository.
            if (host == "ssh.dev.azure.com" || host == "vs-ssh.visualstudio.com")
                return segments.Length == 4 && segments[0] == "v3" ? new RemoteRepoIdentifier("dev.azure.com", segments[1], segments[2], segments[3]) : null;

            var git = Array.FindIndex(segments, segment => segment.Equals("_git", StringComparison.OrdinalIgnoreCase));
            if (git < 0 || git != segments.Length - 2) return null;
            var repo = segments[git + 1];
            if (host == "dev.azure.com" || host.EndsWith(".visualstudio.com", StringComparison.Ordinal))
            {
                // organization/project/_git/repo on dev.azure.com, project/_git/repo on the old
                // organization host, where DefaultCollection may lead; a missing project is the
                // repository's namesake.
                var rest = host == "dev.azure.com" ? segments.Skip(1).Take(git - 1).ToArray()
                    : segments.Take(git).SkipWhile(segment => segment.Equals("DefaultCollection", StringComparison.OrdinalIgnoreCase)).ToArray();
                var organization = host == "dev.azure.com" ? (git > 0 ? segments[0] : null) : host.Substring(0, host.Length - ".visualstudio.com".Length);
                return organization != null && rest.Length <= 1 ? new RemoteRepoIdentifier("dev.azure.com", organization, rest.FirstOrDefault() ?? repo, repo) : null;
            }

            // Azure DevOps Server: [virtual directory/]collection/project/_git/repo.
            return git >= 2
                ? new RemoteRepoIdentifier(host, segments[git - 2], segments[git - 1], repo, authority + "/" + string.Join("/", segments.Take(git - 1)))
                : null;
        }
    }
}

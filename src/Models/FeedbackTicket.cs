/*
 * Holds a feedback ticket whose JsonInclude properties System.Text.Json can set through their
 * internal setters, plus display texts excluded from JSON. StateText and StateColor both map the
 * same normalized state, with some labels depending on whether the ticket is a suggestion.
 * FeedbackSnapshot pairs a ticket list with a principal id and an update time.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace StartScreen.Models
{
    public sealed class FeedbackTicket
    {
        [JsonInclude]
        public long Id { get; internal set; }
        [JsonInclude]
        public string Title { get; internal set; }
        [JsonInclude]
        public string Url { get; internal set; }
        [JsonInclude]
        public string State { get; internal set; }
        [JsonInclude]
        public int Votes { get; internal set; }
        [JsonInclude]
        public bool IsCreatedByUser { get; internal set; }
        [JsonInclude]
        public bool IsUpvotedByUser { get; internal set; }
        [JsonInclude]
        public FeedbackTicketType Type { get; internal set; } = FeedbackTicketType.Unknown;
        [JsonInclude]
        public DateTime UpdatedUtc { get; internal set; }

        /// <summary>
        /// A ticket not created by the user is always labelled as upvoted, whatever IsUpvotedByUser
        /// holds.
        /// </summary>
        [JsonIgnore]
        public string Relationship =>
            !IsCreatedByUser ? "Upvoted by you" :
            !IsUpvotedByUser ? "Created by you" :
            "Created and upvoted by you";
        /// <summary>
        /// Keeps letters only and lower-cases them, so "Under Review" and "under_review" both
        /// become "underreview"; a null State becomes empty.
        /// </summary>
        private string NormalizedState => new string((State ?? string.Empty).Where(char.IsLetter).ToArray()).ToLowerInvariant();
        /// <summary>
        /// For suggestions, pending, consideration and fixed states get completed or review
        /// wording. Any unmatched state falls back to the raw State, which may be null.
        /// </summary>
        [JsonIgnore]
        public string StateText => NormalizedState switch
        {
            "new" => "New",
            "triaged" => "Triaged",
            "underreview" => "Under Review",
            "pending" or "pendingrelease" or "fixedpendingrelease" =>
                Type == FeedbackTicketType.Suggestion ? "Completed - Preview" : "Fixed - Pending Release",
            "consideration" or "underconsideration" =>
                Type == FeedbackTicketType.Suggestion ? "Under Review" : "Under Consideration",
            "investigation" or "underinvestigation" => "Under Investigation",
            "roadmap" or "onroadmap" => "On Roadmap",
            "notenoughinfo" => "Not enough info",
            "needmoreinformation" or "needsmoreinfo" or "needmoreinfo" or "needsmoreinformation" => "Need More Info",
            "duplicate" or "closedduplicate" => "Closed - Duplicate",
            "closedfixed" or "fixed" =>
                Type == FeedbackTicketType.Suggestion ? "Completed - Release" : "Closed - Fixed",
            "completedpreview" => "Completed - Preview",
            "completedrelease" => "Completed - Release",
            _ => State
        };
        [JsonIgnore]
        public string StateColor => NormalizedState switch
        {
            "pending" or "pendingrelease" or "fixedpendingrelease" => "2E7D1C",
            "triaged" or "new" or "consideration" or "underconsideration" or "underreview" =>
                "2E6FC2",
            "needmoreinformation" or "notenoughinfo" or "needsmoreinfo" or "needmoreinfo"
                or "needsmoreinformation" => "DC143C",
            "roadmap" or "investigation" or "underinvestigation" or "onroadmap" => "925900",
            var state when state == "fixed" || state.StartsWith("closedfixed", StringComparison.Ordinal) ||
                state.StartsWith("completed", StringComparison.Ordinal) => "2E7D1C",
            _ => "606060"
        };
        [JsonIgnore]
        public string Details => $"{Relationship} - {Votes} votes";
        [JsonIgnore]
        public string UpdatedText => "Updated " + UpdatedUtc.ToLocalTime().ToString("MMM d, yyyy",
            System.Globalization.CultureInfo.CurrentCulture);
        [JsonIgnore]
        public string ToolTip => $"#{Id} - {UpdatedUtc.ToLocalTime():F}";
    }

    internal sealed class FeedbackSnapshot
    {
        public long PrincipalId { get; }
        /// <summary>
        /// The list reference is stored as passed in, not copied.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<FeedbackTicket> Tickets { get; }
        public DateTime UpdatedUtc { get; }

        public FeedbackSnapshot(long principalId, System.Collections.Generic.IReadOnlyList<FeedbackTicket> tickets,
            DateTime updatedUtc)
        {
            PrincipalId = principalId;
            Tickets = tickets;
            UpdatedUtc = updatedUtc;
        }
    }
}

/*
 * Drives CopilotHarnessAdapter against the fakes in CopilotHarnessFakes.cs, whose subjects call
 * observers synchronously. Each assertion therefore sees the adapter's state right after a pushed
 * change. One test follows a session through listing, title, responding and permission changes to
 * its removal. The other opens sessions through a fake navigator and checks which ids and objects
 * are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StartScreen.Services;
using Xunit;

namespace StartScreen.Tests
{
    public class CopilotHarnessAdapterTests
    {
        private readonly List<Exception> _errors = new List<Exception>();

        [Fact]
        public void Start_FollowsSessionsTheirStateAndPendingPermissions()
        {
            var backend = new FakeBackend();
            var session = new FakeSession("Fix the build", "/src/app", new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero));
            var confirmation = new FakeConfirmation();
            session.Events.Add(confirmation);
            backend.SessionList.Add(session);
            // The first delegate runs each update at once in place of a UI dispatcher; the second
            // adds every reported error to _errors instead of throwing.
            using var adapter = new CopilotHarnessAdapter(action => action(), _errors.Add);
            var changes = 0;
            adapter.Changed += (sender, e) => changes++;

            adapter.Start(backend);
            session.RespondingSubject.OnNext(true);

            var snapshot = adapter.Sessions.Single();
            Assert.True(adapter.IsReady);
            Assert.Equal(session.Id, snapshot.Id);
            Assert.Equal("Fix the build", snapshot.Title);
            Assert.True(snapshot.MatchesWorkspace("/src/app"));
            // The confirmation starts Pending, so it counts as one pending permission and the
            // badge reads Waiting rather than Running.
            Assert.Equal(1, snapshot.PendingPermissions);
            Assert.Equal("Waiting", snapshot.StatusBadge);

            // Once the confirmation is Accepted nothing is pending and the badge falls back to
            // Running; a blank title becomes Untitled conversation.
            confirmation.StateSubject.OnNext("Accepted");
            session.TitleSubject.OnNext(" ");
            snapshot = adapter.Sessions.Single();
            Assert.Equal("Running", snapshot.StatusBadge);
            Assert.Equal("Untitled conversation", snapshot.Title);

            // After IsResponding completes, the snapshot reports null rather than the last pushed
            // true.
            session.RespondingSubject.OnCompleted();
            Assert.Null(adapter.Sessions.Single().IsResponding);
            // An unknown confirmation state reaches the error callback as NotSupportedException
            // instead of throwing out of OnNext.
            confirmation.StateSubject.OnNext("Sideways");
            Assert.IsType<NotSupportedException>(Assert.Single(_errors));

            // Removing from the backend list pushes a new count, which drops the session from
            // Sessions.
            backend.SessionList.Remove(session);
            Assert.Empty(adapter.Sessions);
            Assert.True(changes > 0);
            // Start works once per adapter; a second call throws.
            Assert.Throws<InvalidOperationException>(() => adapter.Start(backend));
        }

        [Fact]
        public void OpenSession_UsesTheNavigatorAndRefusesUnknownSessionsAndContracts()
        {
            var backend = new FakeBackend();
            var session = new FakeSession("Review", "/src", DateTimeOffset.UtcNow);
            backend.SessionList.Add(session);
            var navigator = new FakeNavigator();
            using var adapter = new CopilotHarnessAdapter(action => action(), _errors.Add);
            adapter.Start(backend);

            adapter.OpenSession(navigator, session.Id);
            Assert.Same(session, navigator.Opened.Single().Session);
            Assert.True(navigator.Opened.Single().Activate);
            // Three refusals: an id with no session, a navigator object lacking the harness
            // navigator interface, and a backend object lacking the harness interfaces.
            Assert.Throws<InvalidOperationException>(() => adapter.OpenSession(navigator, Guid.NewGuid().ToString("D")));
            Assert.Throws<NotSupportedException>(() => adapter.OpenSession(new object(), session.Id));
            Assert.Throws<NotSupportedException>(() => new CopilotHarnessAdapter(action => action(), _errors.Add).Start(new object()));
            // After Dispose the adapter no longer holds the session.
            adapter.Dispose();
            Assert.False(adapter.HasSession(session.Id));
        }
    }
}

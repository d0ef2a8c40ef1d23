/*
 * Stands in for the Copilot harness and its navigator, with fakes whose state the tests push by
 * hand. Subject replays its latest value and calls observers synchronously on the caller's thread.
 * FakeList signals each Add or Remove by pushing the new count. FakeBackend, FakeSession,
 * FakeConfirmation and FakeNavigator build the shapes the adapter reads and record what it calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Copilot.Harness;

// The adapter finds the Copilot harness by the full names of its interfaces; these carry those names.
namespace Microsoft.VisualStudio.Copilot.Harness
{
    public interface ICopilotBackends { ICopilotBackend GetDefault(); }
    public interface ICopilotBackend { IObservableList Sessions { get; } IObservable<bool> SessionsReady { get; } }
    public interface IObservableList { IEnumerable Items { get; } IObservable<int> Connect(); }
    public interface IBackendSession
    {
        SessionIdentity SessionId { get; }
        DateTimeOffset CreatedAt { get; }
        bool IsTranscript { get; }
        IObservable<string> Title { get; }
        IObservable<string> WorkingDirectory { get; }
        IObservable<DateTimeOffset> LastActivity { get; }
        IObservable<bool> IsResponding { get; }
        IObservableList ChatEvents { get; }
    }
    public sealed class SessionIdentity { public Guid Guid { get; set; } }
    public interface IBackendChatConfirmation { IObservable<string> State { get; } }
    public interface IBackendChatUserInput { IObservable<string> State { get; } }
}

namespace Microsoft.VisualStudio.Copilot.UI.HarnessUi
{
    public interface IHarnessSessionNavigator { void OpenSession(IBackendSession session, bool activate); }
    public interface IHarnessNavigatorRegistry { IHarnessSessionNavigator GetNavigator(); }
}

namespace StartScreen.Tests
{
    /// <summary>Replays its latest value to each new subscriber.</summary>
    internal sealed class Subject<T> : IObservable<T>
    {
        /// <summary>
        /// Observers in subscription order; OnNext and OnCompleted loop over a copy, so a callback
        /// may subscribe or unsubscribe without breaking the loop.
        /// </summary>
        private readonly List<IObserver<T>> _observers = new List<IObserver<T>>();
        private T _value;
        private bool _hasValue;

        /// <summary>
        /// Without an initial value a new subscriber hears nothing until the first OnNext; with one
        /// it receives that value at once.
        /// </summary>
        internal Subject() { }
        internal Subject(T value) { _value = value; _hasValue = true; }

        internal void OnNext(T value)
        {
            _value = value;
            _hasValue = true;
            foreach (var observer in _observers.ToArray()) observer.OnNext(value);
        }

        /// <summary>
        /// Completion neither clears the stored value nor removes observers, so a later Subscribe
        /// still replays the last value.
        /// </summary>
        internal void OnCompleted()
        {
            foreach (var observer in _observers.ToArray()) observer.OnCompleted();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            _observers.Add(observer);
            if (_hasValue) observer.OnNext(_value);
            // Disposing removes this observer; a second Dispose does nothing, since List.Remove
            // just returns false on a miss.
            return new Unsubscriber(() => _observers.Remove(observer));
        }

        private sealed class Unsubscriber : IDisposable
        {
            private readonly Action _dispose;
            internal Unsubscriber(Action dispose) { _dispose = dispose; }
            public void Dispose() => _dispose();
        }
    }

    internal sealed class FakeList : IObservableList
    {
        /// <summary>
        /// Starts with 0, so each Connect subscriber is signaled at once, before any Add.
        /// </summary>
        private readonly Subject<int> _changes = new Subject<int>(0);
        internal List<object> Values { get; } = new List<object>();
        /// <summary>
        /// Returns a copy, so enumerating Items is not disturbed by a later Add or Remove.
        /// </summary>
        public IEnumerable Items => Values.ToArray();
        public IObservable<int> Connect() => _changes;
        /// <summary>
        /// Values changes before the count is pushed, so a subscriber that reads Items in its
        /// callback sees the new contents; adding a second value pushes 2.
        /// </summary>
        internal void Add(object value) { Values.Add(value); _changes.OnNext(Values.Count); }
        internal void Remove(object value) { Values.Remove(value); _changes.OnNext(Values.Count); }
    }

    internal sealed class FakeSession : IBackendSession
    {
        internal FakeSession(string title, string directory, DateTimeOffset createdAt)
        {
            // Each fake gets a fresh random GUID, so a Guid.NewGuid id made in a test matches no
            // session.
            SessionId = new SessionIdentity { Guid = Guid.NewGuid() };
            CreatedAt = createdAt;
            // Title and directory are stored before anyone subscribes and replayed on
            // subscription; LastActivity and IsResponding stay empty until a test pushes them.
            TitleSubject.OnNext(title);
            DirectorySubject.OnNext(directory);
        }

        internal Subject<string> TitleSubject { get; } = new Subject<string>();
        internal Subject<string> DirectorySubject { get; } = new Subject<string>();
        internal Subject<DateTimeOffset> LastActivitySubject { get; } = new Subject<DateTimeOffset>();
        internal Subject<bool> RespondingSubject { get; } = new Subject<bool>();
        internal FakeList Events { get; } = new FakeList();
        /// <summary>
        /// The GUID in D format, 36 characters with hyphens, which is the form snapshot ids take
        /// and OpenSession accepts in the tests.
        /// </summary>
        internal string Id => SessionId.Guid.ToString("D");

        public SessionIdentity SessionId { get; }
        public DateTimeOffset CreatedAt { get; }
        public bool IsTranscript => false;
        public IObservable<string> Title => TitleSubject;
        public IObservable<string> WorkingDirectory => DirectorySubject;
        public IObservable<DateTimeOffset> LastActivity => LastActivitySubject;
        public IObservable<bool> IsResponding => RespondingSubject;
        public IObservableList ChatEvents => Events;
    }

    internal sealed class FakeConfirmation : IBackendChatConfirmation
    {
        /// <summary>
        /// Begins Pending, which the adapter test counts as one pending permission.
        /// </summary>
        internal Subject<string> StateSubject { get; } = new Subject<string>("Pending");
        public IObservable<string> State => StateSubject;
    }

    internal sealed class FakeBackend : ICopilotBackends, ICopilotBackend
    {
        internal FakeList SessionList { get; } = new FakeList();
        /// <summary>
        /// Replays true to each subscriber, so the session list reports ready at once.
        /// </summary>
        internal Subject<bool> Ready { get; } = new Subject<bool>(true);
        /// <summary>
        /// One object serves as both the backend collection and its default backend.
        /// </summary>
        public ICopilotBackend GetDefault() => this;
        public IObservableList Sessions => SessionList;
        public IObservable<bool> SessionsReady => Ready;
    }

    internal sealed class FakeNavigator : Microsoft.VisualStudio.Copilot.UI.HarnessUi.IHarnessSessionNavigator,
        Microsoft.VisualStudio.Copilot.UI.HarnessUi.IHarnessNavigatorRegistry
    {
        /// <summary>
        /// Records each OpenSession call with its activate flag for the tests to inspect.
        /// </summary>
        internal List<(IBackendSession Session, bool Activate)> Opened { get; } = new List<(IBackendSession, bool)>();
        public void OpenSession(IBackendSession session, bool activate) => Opened.Add((session, activate));
        public Microsoft.VisualStudio.Copilot.UI.HarnessUi.IHarnessSessionNavigator GetNavigator() => this;
    }
}

/*
 * Tracks the live sessions of a backend object that is reached only through reflection over
 * interface names, and exposes them as CopilotActivitySession snapshots. Start or StartBackend
 * attaches once: it reads the backend's session collection and readiness observable, subscribes to
 * both through Observe, and SynchronizeSessions reconciles the collection into SessionWatch
 * instances keyed by reference identity. All observer callbacks and new attachments run through
 * the supplied dispatch delegate, and counters of outstanding work feed IsReady. Each SessionWatch
 * follows one session's properties and chat entries, recursing into subagent chats to count
 * pending permission requests and questions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StartScreen.Models;
using Task = System.Threading.Tasks.Task;

namespace StartScreen.Services;

sealed class CopilotSessionDiscovery
{
    /// <summary>
    /// Defaults to an empty array, so readers see no sessions rather than null until a value is
    /// assigned.
    /// </summary>
    internal IReadOnlyList<CopilotActivitySession> Sessions { get; set; } = Array.Empty<CopilotActivitySession>();
    internal string Status { get; set; }
}

sealed class CopilotHarnessAdapter : IDisposable
{
    internal const string ContractNamespace = "Microsoft.VisualStudio.Copilot.Harness.";
    internal const string BackendsContract = ContractNamespace + "ICopilotBackends";
    internal const string NavigatorRegistryContract = "Microsoft.VisualStudio.Copilot.UI.HarnessUi.IHarnessNavigatorRegistry";
    readonly Action<Action> _dispatch;
    readonly Action<Exception> _onError;
    /// <summary>
    /// Counts attachments queued by QueueAttachment whose dispatched callback has not finished;
    /// IsReady stays false while it is above zero.
    /// </summary>
    int _pendingAttachments;
    /// <summary>
    /// Counts Dispatch calls whose callback has not yet run to completion; it is changed with
    /// Interlocked because Dispatch is called from observer callbacks as they arrive.
    /// </summary>
    int _pendingCallbacks;
    bool _backendReady;
    /// <summary>
    /// The backend's Sessions collection, read once at attach time; SynchronizeSessions re-reads
    /// its Items on every pass.
    /// </summary>
    object _cache;
    bool _disposed, _started;
    readonly SubscriptionBag _subscriptions = new();
    /// <summary>
    /// Keyed by reference identity, so two distinct session objects that compare equal still get
    /// separate watches.
    /// </summary>
    readonly Dictionary<object, SessionWatch> _sessions = new(ReferenceComparer.Instance);
    /// <summary>
    /// Sessions whose attachment is queued but has not run, so a session seen by two passes before
    /// dispatch is queued once.
    /// </summary>
    readonly HashSet<object> _queuedSessions = new(ReferenceComparer.Instance);
    /// <summary>
    /// Replaced by each synchronization pass; a queued attachment checks it to skip sessions
    /// removed after it was queued.
    /// </summary>
    HashSet<object> _sessionSources = new(ReferenceComparer.Instance);

    /// <summary>
    /// The dispatch delegate runs each scheduled action; onError receives observer errors and
    /// exceptions thrown inside dispatched callbacks.
    /// </summary>
    internal CopilotHarnessAdapter(Action<Action> dispatch, Action<Exception> onError)
    {
        _dispatch = dispatch;
        _onError = onError;
    }

    internal event EventHandler Changed;
    /// <summary>
    /// True only once the backend has reported SessionsReady as true and no queued attachment or
    /// dispatched callback is outstanding. For example, when one new session appears, the pending
    /// attachment count is 1 and this stays false until its callback finishes.
    /// </summary>
    internal bool IsReady => _backendReady && _pendingAttachments == 0 && Volatile.Read(ref _pendingCallbacks) == 0;
    internal IReadOnlyList<CopilotActivitySession> Sessions =>
        _sessions.Values.Select(session => session.Snapshot()).ToArray();

    /// <summary>
    /// Takes the object holding the backends and resolves its default backend synchronously. Start
    /// and StartBackend share _started, so only one of them can succeed, and only once.
    /// </summary>
    internal void Start(object backends)
    {
        if (_started || _disposed)
        {
            throw new InvalidOperationException("This Copilot activity connection cannot be started again.");
        }

        _started = true;
        AttachBackend(ResolveBackend(backends));
    }

    /// <summary>
    /// Runs getBackends and the resolution on the thread pool, checking cancellation before and
    /// after. WithCancellation lets the await end on cancellation even while that work is still
    /// running.
    /// </summary>
    internal static async Task<object> ResolveBackendAsync(Func<object> getBackends, CancellationToken cancellationToken)
    {
        return await Microsoft.VisualStudio.Threading.ThreadingTools.WithCancellation(Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = ResolveBackend(getBackends());
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Requires the backends interface by full name, calls its parameterless GetDefault, and
    /// requires the result to implement the backend interface. Any failure surfaces as
    /// NotSupportedException.
    /// </summary>
    static object ResolveBackend(object backends)
    {
        var type = RequireContract(backends, BackendsContract);
        var backend = type.GetMethod("GetDefault", Type.EmptyTypes)?.Invoke(backends, null);
        if (backend is null)
        {
            throw new NotSupportedException("The selected Copilot backend is unavailable.");
        }
        RequireContract(backend, ContractNamespace + "ICopilotBackend");
        return backend;
    }

    /// <summary>
    /// For callers that have already resolved a backend, for example through ResolveBackendAsync.
    /// </summary>
    internal void StartBackend(object backend)
    {
        if (_started || _disposed)
        {
            throw new InvalidOperationException("This Copilot activity connection cannot be started again.");
        }

        _started = true;
        AttachBackend(backend);
    }

    /// <summary>
    /// The collection is cached before Connect is called on it. The collection subscription is
    /// coalesced because each pass re-reads Items anyway. The final direct SynchronizeSessions call
    /// picks up sessions that already exist without waiting for a notification.
    /// </summary>
    void AttachBackend(object backend)
    {
        RequireContract(backend, ContractNamespace + "ICopilotBackend");
        _cache = Read(backend, "Sessions");
        _subscriptions.Add(Observe(Read(backend, "SessionsReady"), value =>
        {
            // A non-bool value throws inside Dispatch and is reported through onError.
            _backendReady = (bool)value;
            NotifyChanged();
        }));
        _subscriptions.Add(Observe(Connect(_cache), _ => SynchronizeSessions(), coalesce: true));
        SynchronizeSessions();
    }

    /// <summary>
    /// Disposes the watches of sessions that have disappeared. New sessions are not attached here;
    /// they are queued through QueueAttachment so SessionWatch.Start runs inside a dispatched
    /// callback.
    /// </summary>
    void SynchronizeSessions()
    {
        if (_disposed) return;

        var items = Items(_cache);
        var currentSet = new HashSet<object>(items, ReferenceComparer.Instance);
        // Set before queueing, so every queued attachment checks against the latest membership.
        _sessionSources = currentSet;
        foreach (var removed in _sessions.Keys.Where(key => !currentSet.Contains(key)).ToArray())
        {
            _sessions[removed].Dispose();
            _sessions.Remove(removed);
        }

        foreach (var session in items)
        {
            // Add returns false when the session is already queued, so it is attached only once.
            if (!_sessions.ContainsKey(session) && _queuedSessions.Add(session))
            {
                QueueAttachment(() =>
            {
                _queuedSessions.Remove(session);
                // A later pass may have removed the session, or an earlier callback may already
                // have attached it.
                if (!_sessionSources.Contains(session) || _sessions.ContainsKey(session))
                {
                    return;
                }

                var watch = new SessionWatch(this, session);
                // The watch is added before Start. If Start throws, the finally block removes the
                // watch and disposes any subscriptions it made, and the exception then reaches
                // Dispatch's catch and onError.
                _sessions.Add(session, watch);
                var committed = false;
                try
                {
                    watch.Start();
                    committed = true;
                }
                finally
                {
                    if (!committed)
                    {
                        _sessions.Remove(session);
                        watch.Dispose();
                    }
                }
                });
            }
        }

        NotifyChanged();
    }

    /// <summary>
    /// Incrementing before dispatching makes IsReady false at once. The finally block decrements
    /// and raises Changed even if the attachment throws.
    /// </summary>
    void QueueAttachment(Action attach)
    {
        _pendingAttachments++;
        Dispatch(() =>
        {
            try
            {
                attach();
            }
            finally
            {
                _pendingAttachments--;
                NotifyChanged();
            }
        });
    }

    /// <summary>
    /// Returns false after disposal. It matches the hyphenated Guid string set by
    /// SessionWatch.Start.
    /// </summary>
    internal bool HasSession(string id) => !_disposed && _sessions.Values.Any(session => session.Id == id);
    /// <summary>
    /// Returns the backend's own session object, not a snapshot, because that object is what
    /// navigation needs.
    /// </summary>
    internal object FindSession(string id)
    {
        if (_disposed)
        {
            throw new InvalidOperationException("Copilot activity is no longer connected. Refresh and try again.");
        }

        return _sessions.Values.FirstOrDefault(session => session.Id == id)?.Source
            ?? throw new InvalidOperationException("This Copilot session is no longer available. Refresh and try again.");
    }

    /// <summary>
    /// Before invoking OpenSession, checks its shape: it must return void, take two parameters,
    /// have a first parameter that accepts the session object, and have a bool second parameter.
    /// The call passes true as that second argument.
    /// </summary>
    internal void OpenSession(object navigator, string id)
    {
        var session = FindSession(id);
        var method = RequireContract(navigator, "Microsoft.VisualStudio.Copilot.UI.HarnessUi.IHarnessSessionNavigator").GetMethod("OpenSession")
            ?? throw new NotSupportedException("Copilot session navigation is unavailable.");
        var parameters = method.GetParameters();
        if (method.ReturnType != typeof(void) || parameters.Length != 2 ||
            !parameters[0].ParameterType.IsInstanceOfType(session) || parameters[1].ParameterType != typeof(bool))
        {
            throw new NotSupportedException("The installed Copilot navigation contract is incompatible.");
        }

        method.Invoke(navigator, new[] { session, true });
    }

    /// <summary>
    /// Raised synchronously on whichever thread calls it.
    /// </summary>
    void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Finds the source's IObservable&lt;T&gt; interface, builds a matching Observer&lt;T&gt; by
    /// reflection, and routes every callback through Dispatch. After the returned disposable is
    /// disposed, active is false, so callbacks that were already queued do nothing.
    /// </summary>
    IDisposable Observe(object source, Action<object> onNext, Action onCompleted = null, bool coalesce = false)
    {
        var active = true;
        var pending = 0;
        var observableInterface = source?.GetType().GetInterfaces()
            .FirstOrDefault(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IObservable<>));
        if (observableInterface is null)
        {
            throw new NotSupportedException("The installed Copilot contract does not expose the expected observable.");
        }

        var adapter = Activator.CreateInstance(
            typeof(Observer<>).MakeGenericType(observableInterface.GetGenericArguments()),
            new Action<object>(value =>
            {
                // Coalescing example: three OnNext calls arrive before the dispatched callback
                // runs. The first swaps pending from 0 to 1 and dispatches; the next two see 1 and
                // return. The single callback then runs onNext with the first value. Callers that
                // use coalescing ignore the value and re-read state.
                if (coalesce && Interlocked.Exchange(ref pending, 1) != 0)
                {
                    return;
                }
                Dispatch(() =>
                {
                    // Reset before onNext, so a notification arriving while onNext runs schedules
                    // another pass instead of being dropped.
                    Interlocked.Exchange(ref pending, 0);
                    if (active) onNext(value);
                });
            }),
            new Action<Exception>(error =>
            {
                Dispatch(() =>
                {
                    if (active) _onError(error);
                });
            }),
            new Action(() =>
            {
                Dispatch(() =>
                {
                    if (active) onCompleted?.Invoke();
                });
            }))!;
        var subscription = (IDisposable)observableInterface.GetMethod("Subscribe").Invoke(source, new[] { adapter });
        return new CallbackDisposable(() =>
        {
            active = false;
            subscription.Dispose();
        });
    }

    /// <summary>
    /// Once the adapter is disposed, callbacks are skipped. Exceptions go to onError. When the last
    /// outstanding callback finishes, Changed is raised so IsReady can be re-read.
    /// </summary>
    void Dispatch(Action callback)
    {
        Interlocked.Increment(ref _pendingCallbacks);
        _dispatch(() =>
        {
            try
            {
                if (!_disposed) callback();
            }
            catch (Exception exception)
            {
                _onError(exception);
            }
            finally
            {
                if (Interlocked.Decrement(ref _pendingCallbacks) == 0 && !_disposed)
                {
                    NotifyChanged();
                }
            }
        });
    }

    /// <summary>
    /// Matches interfaces by FullName rather than by type identity. A null source gives
    /// NotSupportedException, and two interfaces with the same full name make SingleOrDefault
    /// throw.
    /// </summary>
    internal static Type RequireContract(object source, string name)
        => source?.GetType().GetInterfaces().SingleOrDefault(type => type.FullName == name)
            ?? throw new NotSupportedException($"The installed Copilot does not expose {name}.");
    /// <summary>
    /// Looks for a public instance property on the runtime type first, then for a property declared
    /// on any implemented interface, which also finds explicitly implemented ones. The value is
    /// read from whichever property is found first.
    /// </summary>
    internal static object Read(object source, string name)
        => (source?.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            ?? source?.GetType().GetInterfaces().Select(type => type.GetProperty(name)).FirstOrDefault(value => value is not null)
            ?? throw new NotSupportedException($"The installed Copilot contract is missing {name}."))
            .GetValue(source);

    /// <summary>
    /// Picks the first interface method named Connect whose parameters are all optional, including
    /// one with no parameters, and invokes it with each parameter's default value.
    /// </summary>
    static object Connect(object source)
    {
        var connect = source.GetType().GetInterfaces().SelectMany(type => type.GetMethods())
            .FirstOrDefault(candidate => candidate.Name == "Connect" && candidate.GetParameters().All(parameter => parameter.IsOptional))
            ?? throw new NotSupportedException("The installed Copilot collection cannot be observed.");
        return connect.Invoke(source, connect.GetParameters().Select(parameter => parameter.DefaultValue).ToArray());
    }

    /// <summary>
    /// Copies Items into an array so each reconciliation pass works on a fixed list.
    /// </summary>
    static object[] Items(object source) => ((System.Collections.IEnumerable)Read(source, "Items")).Cast<object>().ToArray();

    /// <summary>
    /// Subscriptions are disposed before the watches, so no new observer callback starts a pass.
    /// The _disposed flag makes callbacks that are already queued skip their work.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _backendReady = false;
        _subscriptions.Dispose();
        foreach (var session in _sessions.Values) session.Dispose();
        _sessions.Clear();
        _sessionSources.Clear();
        _queuedSessions.Clear();
    }

    /// <summary>
    /// Holds one session's state; dispatched callbacks write its fields and Snapshot reads them.
    /// </summary>
    sealed class SessionWatch : IDisposable
    {
        readonly CopilotHarnessAdapter _owner;
        readonly SubscriptionBag _subscriptions = new();
        /// <summary>
        /// Chat entries currently in the Pending state, counted by reference in Snapshot.
        /// </summary>
        readonly HashSet<object> _permissions = new(ReferenceComparer.Instance);
        readonly HashSet<object> _questions = new(ReferenceComparer.Instance);
        string _title, _directory;
        DateTimeOffset _lastActivity;
        /// <summary>
        /// Null before the first value and again after the responding observable completes.
        /// </summary>
        bool? _responding;
        bool _transcript;

        internal SessionWatch(CopilotHarnessAdapter owner, object source)
        {
            _owner = owner;
            Source = source;
        }

        internal string Id { get; private set; }
        internal object Source { get; }

        /// <summary>
        /// Id, creation time and the transcript flag are read once. _lastActivity holds CreatedAt
        /// until LastActivity first emits. The root chat is watched at depth 0.
        /// </summary>
        internal void Start()
        {
            RequireContract(Source, ContractNamespace + "IBackendSession");
            Id = ((Guid)Read(Read(Source, "SessionId"), "Guid")).ToString("D");
            _lastActivity = (DateTimeOffset)Read(Source, "CreatedAt");
            _transcript = (bool)Read(Source, "IsTranscript");
            Subscribe("Title", value => _title = (string)value);
            Subscribe("WorkingDirectory", value => _directory = (string)value);
            Subscribe("LastActivity", value => _lastActivity = (DateTimeOffset)value);
            _subscriptions.Add(_owner.Observe(Read(Source, "IsResponding"),
                value =>
                {
                    _responding = (bool)value;
                    _owner.NotifyChanged();
                },
                () =>
                {
                    _responding = null;
                    _owner.NotifyChanged();
                }));
            _subscriptions.Add(WatchEntries(Read(Source, "ChatEvents"), 0));
        }

        /// <summary>
        /// Applies each emitted value and then raises Changed.
        /// </summary>
        void Subscribe(string property, Action<object> update)
        {
            _subscriptions.Add(_owner.Observe(Read(Source, property), value =>
            {
                update(value);
                _owner.NotifyChanged();
            }));
        }

        /// <summary>
        /// Reconciles one chat-event collection the same way SynchronizeSessions reconciles
        /// sessions, keeping its state in captured locals. With the limit of 16, the root chat plus
        /// 16 nested subagent levels are allowed; a 17th level throws.
        /// </summary>
        IDisposable WatchEntries(object entries, int depth)
        {
            if (depth > 16) throw new NotSupportedException("The Copilot subagent hierarchy is too deep to observe safely.");
            var owned = new SubscriptionBag();
            var committed = false;
            var active = true;
            var watches = new Dictionary<object, IDisposable>(ReferenceComparer.Instance);
            var queued = new HashSet<object>(ReferenceComparer.Instance);
            var sources = new HashSet<object>(ReferenceComparer.Instance);
            // Added first, so the reverse-order disposal runs it last. By then the collection
            // subscription is gone, and active being false stops any queued attachment from adding
            // a watch.
            owned.Add(new CallbackDisposable(() =>
            {
                active = false;
                foreach (var watch in watches.Values) watch.Dispose();
                watches.Clear();
            }));
            try
            {
            owned.Add(_owner.Observe(Connect(entries), _ =>
            {
                var items = Items(entries);
                var currentSet = new HashSet<object>(items, ReferenceComparer.Instance);
                // Replaced before queueing, so queued attachments check against the latest
                // members.
                sources = currentSet;
                foreach (var removed in watches.Keys.Where(key => !currentSet.Contains(key)).ToArray())
                {
                    watches[removed].Dispose();
                    watches.Remove(removed);
                }

                foreach (var entry in items)
                {
                    if (!watches.ContainsKey(entry) && queued.Add(entry))
                    {
                        _owner.QueueAttachment(() =>
                    {
                            queued.Remove(entry);
                            // The returned bag may be disposed before a queued attachment runs;
                            // active prevents a watch being added afterwards.
                            if (active && sources.Contains(entry) && !watches.ContainsKey(entry))
                            {
                                watches.Add(entry, WatchEntry(entry, depth));
                            }
                        });
                    }
                }
                _owner.NotifyChanged();
            }, coalesce: true));
            committed = true;
            return owned;
            }
            finally
            {
                // If Connect or Observe throws, whatever was already registered is released.
                if (!committed) owned.Dispose();
            }
        }

        /// <summary>
        /// Classifies the entry by the full names of its interfaces. An entry can be both a request
        /// and a subagent call, and an entry matching neither gets an empty bag.
        /// </summary>
        IDisposable WatchEntry(object entry, int depth)
        {
            var names = entry.GetType().GetInterfaces().Select(type => type.FullName).ToArray();
            var confirmation = names.Contains(ContractNamespace + "IBackendChatConfirmation");
            var input = names.Contains(ContractNamespace + "IBackendChatUserInput");
            var owned = new SubscriptionBag();
            var committed = false;
            try
            {
            if (confirmation || input)
            {
                // If the entry is both kinds of request, it counts as a permission.
                var pending = confirmation ? _permissions : _questions;
                // Disposing removes the entry, so an entry that leaves the collection no longer
                // counts as pending.
                owned.Add(new CallbackDisposable(() => pending.Remove(entry)));
                owned.Add(_owner.Observe(Read(entry, "State"), value =>
                {
                    // The state is compared by its string form. An unrecognized state throws
                    // inside the dispatched callback, goes to onError, and leaves the counts
                    // unchanged.
                    var state = value.ToString();
                    if (state == "Pending") pending.Add(entry);
                    else if (state == "Accepted" || state == "Rejected" || state == "Cancelled" || state == "Answered")
                    {
                        pending.Remove(entry);
                    }
                    else
                    {
                        throw new NotSupportedException("Unknown Copilot request state: " + state + ".");
                    }
                    _owner.NotifyChanged();
                }));
            }
            if (names.Contains(ContractNamespace + "IBackendChatSubagentCall"))
            {
                // Holds the watch of the current subagent's chat. It is replaced each time
                // Subagent emits; a null value leaves no child.
                IDisposable child = null;
                owned.Add(new CallbackDisposable(() => child?.Dispose()));
                owned.Add(_owner.Observe(Read(entry, "Subagent"), value =>
                {
                    child?.Dispose();
                    child = null;
                    if (value is not null) child = WatchEntries(Read(value, "ChatEvents"), depth + 1);
                    _owner.NotifyChanged();
                }));
            }
            committed = true;
            return owned;
            }
            finally
            {
                if (!committed) owned.Dispose();
            }
        }

        /// <summary>
        /// A null or whitespace title is shown as "Untitled conversation".
        /// </summary>
        internal CopilotActivitySession Snapshot() => new()
        {
            Id = Id,
            Title = string.IsNullOrWhiteSpace(_title) ? "Untitled conversation" : _title,
            WorkingDirectory = _directory,
            LastActivity = _lastActivity,
            IsResponding = _responding,
            IsTranscript = _transcript,
            PendingPermissions = _permissions.Count,
            PendingQuestions = _questions.Count,
        };

        public void Dispose() => _subscriptions.Dispose();
    }

    /// <summary>
    /// Generic so Observe can construct it for the observable's runtime element type with
    /// MakeGenericType; values are passed on as object.
    /// </summary>
    internal sealed class Observer<T> : IObserver<T>
    {
        readonly Action<object> _next;
        readonly Action<Exception> _error;
        readonly Action _completed;
        public Observer(Action<object> onNext, Action<Exception> onError, Action onCompleted)
        {
            _next = onNext;
            _error = onError;
            _completed = onCompleted;
        }

        public void OnNext(T value) => _next(value);
        public void OnError(Exception error) => _error(error);
        public void OnCompleted() => _completed();
    }

    sealed class CallbackDisposable : IDisposable
    {
        readonly Action _dispose;
        public CallbackDisposable(Action dispose) => _dispose = dispose;
        public void Dispose() => _dispose();
    }

    /// <summary>
    /// Disposes items in reverse order of Add. An item added after disposal is disposed at once, so
    /// a subscription created by a callback already in flight is still released.
    /// </summary>
    sealed class SubscriptionBag : IDisposable
    {
        readonly List<IDisposable> _items = new();
        bool _disposed;

        internal void Add(IDisposable item)
        {
            if (_disposed)
            {
                item.Dispose();
                return;
            }
            _items.Add(item);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            for (var index = _items.Count - 1; index >= 0; index--) _items[index].Dispose();
            _items.Clear();
        }
    }

    /// <summary>
    /// Uses identity equality and the identity hash, ignoring any overridden Equals or GetHashCode
    /// on backend objects.
    /// </summary>
    sealed class ReferenceComparer : IEqualityComparer<object>
    {
        internal static readonly ReferenceComparer Instance = new();
        public bool Equals(object left, object right) => ReferenceEquals(left, right);
        public int GetHashCode(object value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
    }
}

/*
 * Tracks several background operations at once and folds them into one progress view, without any
 * way to cancel them. Start adds an Operation to a shared list. Each Operation reports counts and
 * step text through IProgress and ends through Complete or Dispose. Every change raises the
 * owner's Changed event after the lock is released. The read-only properties recompute totals,
 * percent and the current step from all operations in the list. Finished operations stay in the
 * list, still counted, until a Start finds every operation finished or Reset empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StartScreen.Models
{
    /// <summary>Aggregates concurrent background work into one cancellation-free progress model.</summary>
    internal sealed class BackgroundProgress
    {
        /// <summary>
        /// One lock shared by the owner and every Operation; it guards the list, the sequence
        /// counter and each operation's fields.
        /// </summary>
        private readonly object _sync = new object();
        private readonly List<Operation> _operations = new List<Operation>();
        /// <summary>
        /// Incremented for each new step text, so CurrentStep can pick the most recently changed
        /// step.
        /// </summary>
        private long _stepSequence;

        internal event EventHandler Changed;

        internal Operation Start(int total = 1, string step = "Updating...")
        {
            if (total < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(total));
            }
            if (string.IsNullOrWhiteSpace(step))
            {
                throw new ArgumentException("A progress step is required.", nameof(step));
            }

            Operation operation;
            lock (_sync)
            {
                // Finished operations are kept while any work is running, so their counts stay in
                // the totals. Example: A finished at 3 of 3, B at 1 of 2, then Start(1) gives 4 of
                // 6. Once all are finished, the next Start begins a fresh batch.
                if (_operations.All(item => item.Finished))
                {
                    _operations.Clear();
                }
                operation = new Operation(this, total)
                {
                    Step = step,
                    StepSequence = ++_stepSequence
                };
                _operations.Add(operation);
            }
            Changed?.Invoke(this, EventArgs.Empty);
            return operation;
        }

        internal void Reset()
        {
            lock (_sync)
            {
                if (_operations.Count == 0)
                {
                    return;
                }
                foreach (Operation operation in _operations)
                {
                    // Marking each operation Finished before clearing makes any handle a caller
                    // still holds ignore later Report, Complete and Dispose calls.
                    operation.Finished = true;
                }
                _operations.Clear();
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        internal sealed class Operation : IProgress<(int Completed, int Total)>, IProgress<string>, IDisposable
        {
            private readonly BackgroundProgress _owner;
            internal int Completed;
            internal int Total;
            internal bool Finished;
            internal string Step;
            internal long StepSequence;
            private bool _hasReported;

            internal Operation(BackgroundProgress owner, int total)
            {
                _owner = owner;
                Total = total;
            }

            public void Report((int Completed, int Total) value)
            {
                // Arguments are checked before the Finished test, so bad values throw even on a
                // finished operation.
                if (value.Total < 1 || value.Completed < 0 || value.Completed > value.Total)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                lock (_owner._sync)
                {
                    if (Finished)
                    {
                        return;
                    }
                    _hasReported = true;
                    // Max keeps both numbers from going down: reporting (2, 5) after (3, 4) leaves
                    // 3 of 5.
                    Total = Math.Max(Total, value.Total);
                    Completed = Math.Max(Completed, value.Completed);
                }
                _owner.Changed?.Invoke(_owner, EventArgs.Empty);
            }

            public void Report(string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException("A progress step is required.", nameof(value));
                }

                lock (_owner._sync)
                {
                    // Repeating the current text is ignored, so it neither bumps the sequence nor
                    // raises Changed.
                    if (Finished || Step == value)
                    {
                        return;
                    }
                    Step = value;
                    StepSequence = ++_owner._stepSequence;
                }
                _owner.Changed?.Invoke(_owner, EventArgs.Empty);
            }

            internal void Complete()
            {
                lock (_owner._sync)
                {
                    if (Finished)
                    {
                        return;
                    }
                    // Setting _hasReported makes the following Dispose keep Total. Dispose then
                    // marks the operation finished and raises Changed once.
                    Completed = Total;
                    _hasReported = true;
                }
                Dispose();
            }

            public void Dispose()
            {
                lock (_owner._sync)
                {
                    if (Finished)
                    {
                        return;
                    }
                    // Without Complete, reported work shrinks Total to Completed, so 2 of 5
                    // becomes 2 of 2 and the unfinished rest drops out. An operation that never
                    // reported counts as done, so 0 of 1 becomes 1 of 1.
                    if (_hasReported)
                    {
                        Total = Completed;
                    }
                    else
                    {
                        Completed = Total;
                    }
                    Finished = true;
                }
                _owner.Changed?.Invoke(_owner, EventArgs.Empty);
            }
        }

        /// <summary>
        /// All three values are read under one lock so they agree with each other.
        /// </summary>
        private (int Completed, int Total, bool IsBusy) State
        {
            get
            {
                lock (_sync)
                {
                    return (_operations.Sum(operation => operation.Completed),
                        _operations.Sum(operation => operation.Total),
                        _operations.Any(operation => !operation.Finished));
                }
            }
        }

        /// <summary>
        /// False when the list is empty or every operation is finished.
        /// </summary>
        internal bool IsBusy => State.IsBusy;

        internal string CurrentStep
        {
            get
            {
                lock (_sync)
                {
                    // Returns the step of the unfinished operation whose step changed last, or
                    // null when nothing is running.
                    return _operations
                        .Where(operation => !operation.Finished)
                        .OrderByDescending(operation => operation.StepSequence)
                        .FirstOrDefault()?.Step;
                }
            }
        }

        internal double PercentComplete
        {
            get
            {
                var state = State;
                // A total of zero, as with an empty list, yields 0 instead of dividing by zero; 4
                // of 6 yields about 66.7.
                return state.Total == 0 ? 0 : (100d * state.Completed / state.Total);
            }
        }

        internal string Details
        {
            get
            {
                var state = State;
                return $"{state.Completed} of {state.Total} work items finished.";
            }
        }
    }
}

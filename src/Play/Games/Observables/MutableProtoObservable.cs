using System.Linq.Expressions;
using Google.Protobuf;
using Google.Hpe.Utils;

namespace Google.Play.Games.Observables;

/// <summary>
/// A protobuf message state (or another deep-cloneable state). The owner changes it through <see cref="Mutate(out T, object)"/> or
/// <see cref="Mutate(Func{T, bool})"/>, which work on a clone and commit it; readers get clones too,
/// so nobody changes the stored state by accident.
/// <para>
/// <see cref="SplitControl{TChild}"/> hands one part of the state to a child observable: while
/// split, the child's state is that part of this state, and a change of either side is seen by the
/// subscribers of both. <see cref="ReturnControlToParent"/> ends the split.
/// </para>
/// </summary>
public class MutableProtoObservable<T> : MutableObservable<T>, IMutableProtoObservableTestInterface<T>
    where T : class, IDeepCloneable<T>, new()
{
    private IParentLink? _parent;
    private readonly Action? _notifyStatePersisterCallback;
    private readonly bool _enableSync;

    /// <param name="currentState">The first state; null means none yet.</param>
    /// <param name="syncRoot">A lock to share with other state, or null for an own one.</param>
    /// <param name="isDebugMessagingEnabled">Writes each commit to the debug output.</param>
    /// <param name="externallySerialized">The owner groups changes by holding <see cref="AsyncObservable{T}.SyncRoot"/>
    /// around them; subscribers are told once the lock is released, and only the latest state
    /// (the write-back delivery of <see cref="MutableObservable{T}"/>).</param>
    /// <param name="isPublishing">False holds the state back until <see cref="MutableObservable{T}.StartPublishing"/>.</param>
    public MutableProtoObservable(T? currentState, object? syncRoot = null, bool isDebugMessagingEnabled = false,
        bool externallySerialized = false, bool isPublishing = true)
        : base(currentState!, syncRoot, isDebugMessagingEnabled, externallySerialized, isPublishing)
    {
    }

    /// <param name="currentState">The first state; null means none yet.</param>
    /// <param name="notifyStatePersisterCallback">Called after each commit, so a state persister learns that
    /// the state changed and saves it; null for a state saved another way.</param>
    /// <param name="enableSync">Whether commits are synced to the persister through the callback.</param>
    public MutableProtoObservable(T? currentState, Action? notifyStatePersisterCallback, bool enableSync)
        : this(currentState)
    {
        _notifyStatePersisterCallback = notifyStatePersisterCallback;
        _enableSync = enableSync;
    }

    private MutableProtoObservable(object syncRoot) : base(null!, syncRoot)
    {
    }

    /// <summary>The test hooks of this observable.</summary>
    public new IMutableProtoObservableTestInterface<T> ForTests => this;

    /// <summary>
    /// An observable with no state yet, and in <paramref name="value"/> an empty message the caller
    /// may fill and commit.
    /// </summary>
    public static MutableProtoObservable<T> Create(out T value)
    {
        value = new T();
        return new MutableProtoObservable<T>(null);
    }

    /// <summary>
    /// Gives a clone of the state (an empty message when there is none) to change; disposing the
    /// returned <see cref="Mutation"/> commits it. The lock is held until then.
    /// </summary>
    /// <param name="callerInfo">Who mutates, for the debug output.</param>
    /// <param name="shouldCommit">Whether disposing commits, until <see cref="Mutation.SetShouldCommit"/> says otherwise.</param>
    public Mutation Mutate(out T state, Lock.CallerInfo? callerInfo = null, bool shouldCommit = true)
    {
        Monitor.Enter(SyncRoot);
        try
        {
            state = ObservableUtil.CopyOf(ReadState()) ?? new T();
        }
        catch
        {
            Monitor.Exit(SyncRoot);
            throw;
        }

        var mutable = state;
        var mutation = new Mutation(() => WriteState(mutable), () => Monitor.Exit(SyncRoot));
        mutation.SetShouldCommit(shouldCommit);
        return mutation;
    }

    /// <summary>
    /// Runs <paramref name="mutator"/> on a clone of the state and commits the clone when it returns
    /// true; false leaves the state and the subscribers alone. Returns what the mutator returned.
    /// </summary>
    public bool Mutate(Func<T, bool> mutator)
    {
        lock (SyncRoot)
        {
            var state = ObservableUtil.CopyOf(ReadState()) ?? new T();
            if (!mutator(state))
            {
                return false;
            }

            WriteState(state);
            return true;
        }
    }

    /// <summary>
    /// Hands the part of the state named by <paramref name="selector"/> to a new child observable.
    /// </summary>
    /// <param name="selector">A property (<c>s =&gt; s.Field</c>) or map entry (<c>s =&gt; s.Map[key]</c>).</param>
    /// <param name="splitObservableInitialState">When not null, the part is set to it first;
    /// otherwise the child starts with the part as it is.</param>
    /// <param name="onReturn">Called with <paramref name="splitContext"/> and the return context
    /// once the child returns control.</param>
    /// <param name="splitContext">Given back to <paramref name="onReturn"/>.</param>
    public MutableProtoObservable<TChild> SplitControl<TChild>(Expression<Func<T, TChild>> selector,
        TChild? splitObservableInitialState = null, Action<object, object>? onReturn = null,
        object? splitContext = null)
        where TChild : class, IDeepCloneable<TChild>, new()
    {
        var slot = StateSlot<T, TChild>.Create(selector);
        lock (SyncRoot)
        {
            if (splitObservableInitialState is not null)
            {
                var state = ObservableUtil.CopyOf(ReadState()) ?? new T();
                slot.Write(state, ObservableUtil.CopyOf(splitObservableInitialState));
                WriteState(state);
            }

            var child = new MutableProtoObservable<TChild>(SyncRoot);
            child.AttachTo(this, slot, onReturn, splitContext);
            return child;
        }
    }

    /// <summary>
    /// Ends the split of this child observable. The part stays in the parent as the child left it,
    /// except with <see cref="ReturnControlMode.ClearState"/> and
    /// <see cref="ReturnControlMode.ReturnFully"/>, which remove it. The child keeps its last state
    /// but no longer changes the parent. Then the parent's return callback runs with
    /// <paramref name="context"/>. Only the first call does anything.
    /// </summary>
    public void ReturnControlToParent(ReturnControlMode controlReturnMode = default, object? context = null)
    {
        IParentLink parent;
        lock (SyncRoot)
        {
            if (_parent is null)
            {
                return;
            }

            parent = _parent;
            var lastState = parent.Read();
            parent.Detach();
            _parent = null;
            SetStateQuietly(lastState!);
            if (controlReturnMode is ReturnControlMode.ClearState or ReturnControlMode.ReturnFully)
            {
                parent.Write(null);
            }
        }

        parent.OnReturn(context);
    }

    protected override T ReadState() => _parent is null ? base.ReadState() : _parent.Read()!;

    private protected override void WriteState(T state)
    {
        if (_parent is null)
        {
            base.WriteState(state);
        }
        else
        {
            // The parent's commit reaches this observable's subscribers through the link.
            _parent.Write(state);
        }

        if (_enableSync)
        {
            _notifyStatePersisterCallback?.Invoke();
        }
    }

    private void AttachTo<TParent>(MutableProtoObservable<TParent> parent, StateSlot<TParent, T> slot,
        Action<object, object>? onReturn, object? splitContext)
        where TParent : class, IDeepCloneable<TParent>, new()
    {
        _parent = new ParentLink<TParent>(this, parent, slot, onReturn, splitContext);
    }

    /// <summary>What a child needs of its parent while split.</summary>
    private interface IParentLink
    {
        T? Read();

        void Write(T? state);

        void Detach();

        void OnReturn(object? context);
    }

    private sealed class ParentLink<TParent> : IParentLink
        where TParent : class, IDeepCloneable<TParent>, new()
    {
        private readonly MutableProtoObservable<TParent> _parent;
        private readonly StateSlot<TParent, T> _slot;
        private readonly Action<object, object>? _onReturn;
        private readonly object? _splitContext;
        private readonly IDisposable _forwarding;

        public ParentLink(MutableProtoObservable<T> child, MutableProtoObservable<TParent> parent,
            StateSlot<TParent, T> slot, Action<object, object>? onReturn, object? splitContext)
        {
            _parent = parent;
            _slot = slot;
            _onReturn = onReturn;
            _splitContext = splitContext;
            // Every commit of the parent is passed on to the child's subscribers as the child's part.
            _forwarding = parent.Subscribe(state => child.Notify(_slot.Read(state)!));
        }

        public T? Read() => _slot.Read(_parent.ReadState());

        public void Write(T? state)
        {
            var parentState = ObservableUtil.CopyOf(_parent.ReadState()) ?? new TParent();
            _slot.Write(parentState, state);
            _parent.WriteState(parentState);
        }

        public void Detach() => _forwarding.Dispose();

        public void OnReturn(object? context) => _onReturn?.Invoke(_splitContext!, context!);
    }
}

namespace Google.Play.Games.Observables;

/// <summary>
/// How a split observable hands its part of the state back to the parent in
/// <see cref="MutableProtoObservable{T}.ReturnControlToParent"/>. While split, every change of the
/// child is already written into the parent, so most modes leave that part in the parent state as it
/// is; <see cref="ClearState"/> and <see cref="ReturnFully"/> remove it from the parent.
/// </summary>
public enum ReturnControlMode
{
    /// <summary>The part stays in the parent as the child left it.</summary>
    Default = 0,

    /// <summary>The part is removed from the parent state.</summary>
    ClearState,

    /// <summary>The part is handed back in full: it is removed from the parent state.</summary>
    ReturnFully,

    /// <summary>The part stays in the parent so that it can be restored later.</summary>
    KeepState,

    /// <summary>The part stays in the parent; nothing is handed back.</summary>
    NoReturn,

    /// <summary>The part stays in the parent; used when no owner ever took it over.</summary>
    Private,

    /// <summary>The part stays in the parent as last written by the child.</summary>
    CopyToParentAndMergeIfNotChanged,

    /// <summary>The part stays in the parent as last written by the child.</summary>
    ValueTypes,

    /// <summary>The part stays in the parent as last written by the child.</summary>
    ConstantTime,

    /// <summary>The part stays in the parent; the parent may see it changed.</summary>
    ReturnMayHaveChanged,

    /// <summary>The part stays in the parent scope that owns it.</summary>
    OwningParentScope,

    /// <summary>The part stays bound into the parent state.</summary>
    Bind,

    /// <summary>The part stays in the parent as last written by the child.</summary>
    ReturnIfNothingModified,

    /// <summary>The part stays in the parent with every mutation the child made.</summary>
    ReturnMutationsUnconditionally,

    /// <summary>The part stays in the parent as last written by the child.</summary>
    NormalReturn,

    /// <summary>The part stays in the parent, where it is kept across a suspension.</summary>
    SuspendedStateImportant,
}

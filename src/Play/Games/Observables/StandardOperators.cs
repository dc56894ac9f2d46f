namespace Google.Play.Games.Observables;

/// <summary>
/// Observables made from other observables. A combined observable has a state only while every
/// source has one; its state is the combiner's result for the sources' current states.
/// </summary>
public static class StandardOperators
{
    /// <summary>An observable of <paramref name="selector"/> applied to the state of <paramref name="source"/>.</summary>
    public static IStateObservable<TResult> Map<T, TResult>(IAsyncObservable<T> source, Func<T, TResult> selector) =>
        new DerivedObservable<TResult>(new[] { DerivedObservable<TResult>.Source.Of(source) },
            states => selector((T)states[0]!));

    /// <summary>An observable of <paramref name="combiner"/> applied to the states of the 2 sources.</summary>
    public static IStateObservable<TResult> Combine<T1, T2, TResult>(
        IAsyncObservable<T1> source1,
        IAsyncObservable<T2> source2,
        Func<T1, T2, TResult> combiner) =>
        new DerivedObservable<TResult>(new[] { DerivedObservable<TResult>.Source.Of(source1), DerivedObservable<TResult>.Source.Of(source2) },
            states => combiner((T1)states[0]!, (T2)states[1]!));

    /// <summary>An observable of <paramref name="combiner"/> applied to the states of the 3 sources.</summary>
    public static IStateObservable<TResult> Combine<T1, T2, T3, TResult>(
        IAsyncObservable<T1> source1,
        IAsyncObservable<T2> source2,
        IAsyncObservable<T3> source3,
        Func<T1, T2, T3, TResult> combiner) =>
        new DerivedObservable<TResult>(new[] { DerivedObservable<TResult>.Source.Of(source1), DerivedObservable<TResult>.Source.Of(source2), DerivedObservable<TResult>.Source.Of(source3) },
            states => combiner((T1)states[0]!, (T2)states[1]!, (T3)states[2]!));

    /// <summary>An observable of <paramref name="combiner"/> applied to the states of the 6 sources.</summary>
    public static IStateObservable<TResult> Combine<T1, T2, T3, T4, T5, T6, TResult>(
        IAsyncObservable<T1> source1,
        IAsyncObservable<T2> source2,
        IAsyncObservable<T3> source3,
        IAsyncObservable<T4> source4,
        IAsyncObservable<T5> source5,
        IAsyncObservable<T6> source6,
        Func<T1, T2, T3, T4, T5, T6, TResult> combiner) =>
        new DerivedObservable<TResult>(new[] { DerivedObservable<TResult>.Source.Of(source1), DerivedObservable<TResult>.Source.Of(source2), DerivedObservable<TResult>.Source.Of(source3), DerivedObservable<TResult>.Source.Of(source4), DerivedObservable<TResult>.Source.Of(source5), DerivedObservable<TResult>.Source.Of(source6) },
            states => combiner((T1)states[0]!, (T2)states[1]!, (T3)states[2]!, (T4)states[3]!, (T5)states[4]!, (T6)states[5]!));

    /// <summary>
    /// An observable of <paramref name="combiner"/> applied to the states of the 6 sources; with
    /// <paramref name="skipUnchanged"/>, a subscriber is not told a combined state equal to the
    /// last one it was told.
    /// </summary>
    public static IStateObservable<TResult> Combine<T1, T2, T3, T4, T5, T6, TResult>(
        IAsyncObservable<T1> source1,
        IAsyncObservable<T2> source2,
        IAsyncObservable<T3> source3,
        IAsyncObservable<T4> source4,
        IAsyncObservable<T5> source5,
        IAsyncObservable<T6> source6,
        Func<T1, T2, T3, T4, T5, T6, TResult> combiner,
        bool skipUnchanged) =>
        new DerivedObservable<TResult>(new[] { DerivedObservable<TResult>.Source.Of(source1), DerivedObservable<TResult>.Source.Of(source2), DerivedObservable<TResult>.Source.Of(source3), DerivedObservable<TResult>.Source.Of(source4), DerivedObservable<TResult>.Source.Of(source5), DerivedObservable<TResult>.Source.Of(source6) },
            states => combiner((T1)states[0]!, (T2)states[1]!, (T3)states[2]!, (T4)states[3]!, (T5)states[4]!, (T6)states[5]!),
            skipUnchanged);

    /// <summary>An observable of <paramref name="combiner"/> applied to the states of the 12 sources.</summary>
    public static IStateObservable<TResult> Combine<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, TResult>(
        IAsyncObservable<T1> source1,
        IAsyncObservable<T2> source2,
        IAsyncObservable<T3> source3,
        IAsyncObservable<T4> source4,
        IAsyncObservable<T5> source5,
        IAsyncObservable<T6> source6,
        IAsyncObservable<T7> source7,
        IAsyncObservable<T8> source8,
        IAsyncObservable<T9> source9,
        IAsyncObservable<T10> source10,
        IAsyncObservable<T11> source11,
        IAsyncObservable<T12> source12,
        Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, TResult> combiner) =>
        new DerivedObservable<TResult>(new[] { DerivedObservable<TResult>.Source.Of(source1), DerivedObservable<TResult>.Source.Of(source2), DerivedObservable<TResult>.Source.Of(source3), DerivedObservable<TResult>.Source.Of(source4), DerivedObservable<TResult>.Source.Of(source5), DerivedObservable<TResult>.Source.Of(source6), DerivedObservable<TResult>.Source.Of(source7), DerivedObservable<TResult>.Source.Of(source8), DerivedObservable<TResult>.Source.Of(source9), DerivedObservable<TResult>.Source.Of(source10), DerivedObservable<TResult>.Source.Of(source11), DerivedObservable<TResult>.Source.Of(source12) },
            states => combiner((T1)states[0]!, (T2)states[1]!, (T3)states[2]!, (T4)states[3]!, (T5)states[4]!, (T6)states[5]!, (T7)states[6]!, (T8)states[7]!, (T9)states[8]!, (T10)states[9]!, (T11)states[10]!, (T12)states[11]!));

}

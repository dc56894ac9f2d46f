using Google.Play.Games.Observables;
using Jab;

namespace Google.Hpe.Service.Errors
{
    /// <summary>
    /// Registration of the program's error state: the error code that the sign-in last reported for the client to show,
    /// null while there is none.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(MutableObservable<ErrorCode>), Factory = nameof(CreateErrorState))]
    [Singleton(typeof(IStateObservable<ErrorCode>), Factory = nameof(GetReadOnlyErrorState))]
    public interface IErrorsServiceProvider
    {
        /// <summary>
        /// The error state starts with no error.
        /// </summary>
        public static MutableObservable<ErrorCode?> CreateErrorState() => new(null);

        /// <summary>
        /// The error state as its readers (the client process) see it.
        /// </summary>
        public static IStateObservable<ErrorCode?> GetReadOnlyErrorState(MutableObservable<ErrorCode> errorState) =>
            errorState.AsStateObservable;
    }
}

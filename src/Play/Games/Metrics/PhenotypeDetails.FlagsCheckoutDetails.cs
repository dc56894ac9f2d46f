namespace Google.Play.Games.Metrics
{
    public sealed partial class PhenotypeDetails
    {
        public static partial class Types
        {
            /// <summary>
            /// What a refresh of the experiment flags would bring. The answer is held outside the message's fields
            /// (the message has none for it yet), so it is not recorded, copied or compared with the message.
            /// </summary>
            public sealed partial class FlagsCheckoutDetails
            {
                private bool _newSnapshotWithDifferencesAvailable;

                /// <summary>Details saying whether fetched flags differ from those in force or checked out.</summary>
                internal static FlagsCheckoutDetails Of(bool newSnapshotWithDifferencesAvailable) =>
                    new() { _newSnapshotWithDifferencesAvailable = newSnapshotWithDifferencesAvailable };

                /// <summary>
                /// Whether fetched flags differ from those in force or checked out, so a refresh would change
                /// something.
                /// </summary>
                public bool IsNewSnapshotWithDifferencesAvailable() => _newSnapshotWithDifferencesAvailable;
            }
        }
    }
}

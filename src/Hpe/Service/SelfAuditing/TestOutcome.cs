using System;

namespace Google.Hpe.Service.SelfAuditing;

/// <summary>
/// Simple record which maps the outcome of a test to a status. Informs the client about the
/// outcome of a single test out of an entire testing suite. A client is expected to present a
/// collection of these results to users.
/// </summary>
public record TestOutcome(
    string Id,
    TestStatus Status,
    string Summary,
    string DetailedExplanation,
    DateTimeOffset CompletionTime);

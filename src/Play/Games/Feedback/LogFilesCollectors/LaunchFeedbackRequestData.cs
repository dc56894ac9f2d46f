using Google.Hpe.Shared.V1;

namespace Google.Play.Games.Feedback.LogFilesCollectors;

/// <summary>
/// What a feedback launch asked for: the package it concerns and, after a game, the survey it
/// answers.
/// </summary>
public class LaunchFeedbackRequestData
{
    /// <summary>The package launched last (or that crashed), if known.</summary>
    public string? LastLaunchedDevPackage { get; set; }

    /// <summary>The package a post-game survey is about.</summary>
    public string? PostGameSurveyPackageName { get; set; }

    /// <summary>The game session a post-game survey is about.</summary>
    public string? PostGameSurveySessionId { get; set; }

    /// <summary>Where in the UI feedback was opened.</summary>
    public FeedbackEntryPoint FeedbackEntryPoint { get; set; }
}

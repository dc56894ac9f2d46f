namespace Google.Hpe.Service.SelfAuditing;

/// <summary>
/// Simple record which describes the nature of a self-audit test and information on its outcome.
/// </summary>
public record TestDescription(
    string Id,
    string Title,
    string Description,
    QualityTier QualityTier,
    string QualityTierMessage);

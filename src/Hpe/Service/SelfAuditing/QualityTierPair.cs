namespace Google.Hpe.Service.SelfAuditing;

/// <summary>
/// Simple record which holds a QualityTier enum value and the associated text we use to describe
/// that value in a self-audit result.
/// </summary>
public record QualityTierPair(QualityTier QualityTier, string QualityTierMessage);

/*
 * Immutable record carrying one install event's code, package name, optional numeric descriptor
 * and install id, compared by value.
 */
using System.Diagnostics.CodeAnalysis;

using Google.Play.Games.Metrics;

#nullable enable

namespace Google.Hpe.Service.AppLibrary.Metrics;

/// <summary>
/// Silences analyzer rule CA1812 for this record.
/// </summary>
[SuppressMessage(category: "Performance", checkId: "CA1812:Avoid uninstantiated internal classes",
  Justification = "This message is bogus")]
public record InstallEventProcessingInfo(
  BattlestarEventCode EventCode,
  string PackageName,
  long? Descriptor,
  string InstallId);

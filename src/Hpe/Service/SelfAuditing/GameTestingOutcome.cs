/*
 * Bundles a sequence of test outcomes into one result record.
 */
using System.Collections.Generic;

namespace Google.Hpe.Service.SelfAuditing;

public record GameTestingOutcome(IEnumerable<TestOutcome> TestOutcomes);

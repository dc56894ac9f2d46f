/*
 * Describes a retry policy as an attempt count plus a function that maps a 1-based attempt number
 * to the delay that follows it. Three factories build it: a constant delay, a delay that doubles
 * each attempt, and a delay that starts doubling only after a burst of attempts at the initial
 * delay.
 */
using System;

namespace Google.Hpe.Service.Util;

public class RetryStrategy
{
    private RetryStrategy(int maxAttempts, Func<int, TimeSpan> getDelayAfterAttempt)
    {
        MaxAttempts = maxAttempts;
        GetDelayAfterAttempt = getDelayAfterAttempt;
    }

    public int MaxAttempts { get; }

    public Func<int, TimeSpan> GetDelayAfterAttempt { get; }


    public static RetryStrategy UniformDelay(int maxAttempts, TimeSpan delay)
    {
        // Every attempt number gets the same delay; unlike the other factories, this one uses its
        // arguments exactly as given.
        return new RetryStrategy(maxAttempts, attempt => delay);
    }

    public static RetryStrategy ExponentialBackoff(int maxAttempts, TimeSpan initialDelay)
    {
        if (maxAttempts <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxAttempts), "Number of attempts must be positive.");
        }

        if (initialDelay < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(initialDelay), "Initial delay must not be negative.");
        }

        // The delay doubles with each attempt: with 100 ms initial, attempts 1, 2 and 3 wait 100,
        // 200 and 400 ms. The double product is truncated to whole ticks.
        Func<int, TimeSpan> getDelayAfterAttempt = attempt =>
        {
            var exponent = attempt - 1; // First delay = initial delay
            var factor = Math.Pow(2, exponent);
            return TimeSpan.FromTicks((long)(initialDelay.Ticks * factor));
        };

        return new RetryStrategy(maxAttempts, getDelayAfterAttempt);
    }

    public static RetryStrategy ExponentialBackoffWithBurst(
        int maxAttempts,
        TimeSpan initialDelay,
        int burstAttempts = 1)
    {
        if (maxAttempts <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxAttempts), "Number of attempts must be positive.");
        }

        // The burst count must lie between 1 and maxAttempts inclusive.
        if (burstAttempts <= 0 || burstAttempts > maxAttempts)
        {
            throw new ArgumentOutOfRangeException(nameof(burstAttempts),
                "Burst attempts must be between 1 and maxAttempts.");
        }

        if (initialDelay < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(initialDelay), "Initial delay must not be negative.");
        }

        // Attempts within the burst wait the initial delay, and doubling starts at twice that:
        // with burst 2 and 100 ms, attempts 1 and 2 wait 100 ms, 3 waits 200 ms and 4 waits 400
        // ms.
        Func<int, TimeSpan> getDelayAfterAttempt = attempt =>
        {
            if (attempt <= burstAttempts)
            {
                return initialDelay;
            }

            var exponent = attempt - burstAttempts;
            var factor = Math.Pow(2, exponent);
            return TimeSpan.FromTicks((long)(initialDelay.Ticks * factor));
        };

        return new RetryStrategy(maxAttempts, getDelayAfterAttempt);
    }
}

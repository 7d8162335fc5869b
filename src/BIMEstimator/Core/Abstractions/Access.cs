namespace BIMEstimator.Core.Abstractions;

/// <summary>Where the core takes the time from, so a check can be judged at a given instant.</summary>
public interface IClock
{
    DateTime UtcNow { get; }
}

/// <summary>The machine's own clock.</summary>
public sealed class SystemClock : IClock
{
    public static readonly SystemClock Instance = new();
    public DateTime UtcNow => DateTime.UtcNow;
}

/// <summary>What a signed-in holder may use, from nothing paid up to a team plan.</summary>
public enum AccessLevel { SignedOut, Expired, Free, Subscriber, Team }

/// <summary>The level and, below a paid level, the text that says why.</summary>
public sealed record AccessDecision(AccessLevel Level, string? Problem)
{
    public bool IsPaid => Level is AccessLevel.Subscriber or AccessLevel.Team;
}

/// <summary>Answers the access question each time it is asked.</summary>
public interface ISubscriptionGate
{
    AccessDecision Check();
}

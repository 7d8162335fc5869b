/*
 * Answers the estimator core's access question by reading the stored pass and the current user
 * through delegates, taking the time from a clock, and turning the pass status into an access
 * level alongside the pass's paid-tool problem text. Nothing is cached, so each Check reflects
 * whatever the delegates return at that moment.
 */
using System;
using BIMEstimator.Core.Abstractions;
using JalvoBex.Revit;

namespace BIMEstimator.Revit;

/*
 * The bridge between the sign-in pass and the estimator core. The pass's status is read each
 * time the check runs and is mapped onto the core's access levels. The problem text for a paid
 * tool comes from the pass as well.
 */

internal sealed class EstimatorAccess : ISubscriptionGate
{
    private readonly Func<string> _readPass;
    private readonly Func<int?>   _currentUser;
    private readonly IClock       _clock;

    /// <summary>
    /// Null delegates fail here rather than at the first Check; a missing clock falls back to the
    /// system clock.
    /// </summary>
    public EstimatorAccess(Func<string> readPass, Func<int?> currentUser, IClock? clock = null)
    {
        _readPass    = readPass    ?? throw new ArgumentNullException(nameof(readPass));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        _clock       = clock ?? SystemClock.Instance;
    }

    public static EstimatorAccess ForThisPc() => new(
        readPass:    SubscriberPass.Read,
        currentUser: () => JalvoBex.Revit.App.Saved?.CurrentUser,
        clock:       SystemClock.Instance);

    public AccessDecision Check()
    {
        var pass  = _readPass();
        var user  = _currentUser();
        // One instant is taken and handed to both pass calls, so the level and the problem text
        // are judged at the same moment.
        var now   = _clock.UtcNow;

        return new AccessDecision(
            Level:   Level(SubscriberPass.Status(pass, user, now)),
            Problem: SubscriberPass.PaidToolProblem(pass, user, now));
    }

    /* Any status not listed is treated as signed out. */
    private static AccessLevel Level(PassStatus status) => status switch
    {
        PassStatus.Team       => AccessLevel.Team,
        PassStatus.Subscriber => AccessLevel.Subscriber,
        PassStatus.Free       => AccessLevel.Free,
        PassStatus.Expired    => AccessLevel.Expired,
        _                     => AccessLevel.SignedOut,
    };
}

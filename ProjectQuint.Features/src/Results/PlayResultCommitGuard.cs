/*
 * Runs a result-commit delegate and turns any exception into a false return with the caught
 * exception and a short message for the player, so a failed save does not escape to the caller.
 */
using System;
using ProjectQuint.Persistence;

namespace ProjectQuint.Features.Results
{
    internal static class PlayResultCommitGuard
    {
        public static bool TryCommit(
            Func<PlayCommitOutcome> commit,
            out PlayCommitOutcome outcome,
            out string userFacingError,
            out Exception exception)
        {
            // A missing delegate is a caller error and is thrown, not reported.
            if (commit == null)
                throw new ArgumentNullException(nameof(commit));

            try
            {
                outcome = commit();
                userFacingError = string.Empty;
                exception = null;
                return true;
            }
            catch (Exception caught)
            {
                outcome = default;
                exception = caught;
                userFacingError = FormatUserFacingError(caught);
                return false;
            }
        }

        internal static string FormatUserFacingError(Exception exception)
        {
            // Only an IOException whose message contains "disk full", in any letter case, gets the
            // storage-full text; every other failure gets the generic one.
            if (exception is System.IO.IOException &&
                exception.Message.IndexOf(
                    "disk full",
                    StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "STORAGE FULL  //  FREE DISK SPACE AND RETRY";
            }

            return "LOCAL RECORD COULD NOT BE SAVED  //  RETRY AFTER CHECKING STORAGE";
        }
    }
}

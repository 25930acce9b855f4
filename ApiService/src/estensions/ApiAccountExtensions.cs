/*
 * Sets, clears and tests e_Acceptance bits, on an account's acceptances field or on a bare int
 * that is returned.
 */
using ApiService.Utility;

namespace ApiService.estensions
{
    /// <summary>
    /// Extension methods for operating on acceptance bit flags
    /// </summary>
    public static class ApiAccountExtensions
    {
        public static void AcceptanceUp(this Models.ApiAccount account, e_Acceptance newAcceptance)
        {
            account.acceptances |= (int)newAcceptance;
        }
        public static int AcceptanceUp(int acceptances, e_Acceptance newAcceptance)
        {
            // Only the returned value carries the change; the parameter is a local copy.
            return acceptances |= (int)newAcceptance;
        }
        public static void AcceptanceDown(this Models.ApiAccount account, e_Acceptance removedAcceptance)
        {
            // Clearing uses AND with the complement, e.g. 0b0110 with 0b0010 removed gives 0b0100.
            account.acceptances &= ~(int)removedAcceptance;
        }
        public static int AcceptanceDown(int acceptances, e_Acceptance removedAcceptance)
        {
            return acceptances &= ~(int)removedAcceptance;
        }

        /// <summary>
        /// True only if every bit of the flag is set; a zero flag always reports true.
        /// </summary>
        public static bool AcceptanceIsActive(this Models.ApiAccount account, e_Acceptance acceptanceToCheck)
            => (account.acceptances & (int)acceptanceToCheck) == (int)acceptanceToCheck;

        public static bool AcceptanceIsActive(int acceptances, e_Acceptance acceptanceToCheck)
            => (acceptances & (int)acceptanceToCheck) == (int)acceptanceToCheck;
    }

}

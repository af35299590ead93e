using System;

namespace Sellevan.Notifications.Engine.Api
{
    /// <summary>
    /// Token checks for the send API.
    /// </summary>
    public static class Tokens
    {
        /// <summary>
        /// Whether a token presented on a call matches the one this driver expects.
        /// Compares every character, so a wrong token takes as long as a nearly-right
        /// one. The comparison does not stop at the first difference.
        /// </summary>
        public static bool Same(string presented, string expected)
        {
            // A blank expected token matches nothing, so the API stays closed until a token is
            // set.
            if (string.IsNullOrEmpty(presented) || string.IsNullOrWhiteSpace(expected)) return false;
            presented = presented.Trim();
            expected = expected.Trim();

            // XOR the lengths as well so "ABC" never matches "ABCDEF".
            var difference = presented.Length ^ expected.Length;
            for (var i = 0; i < expected.Length; i++)
            {
                // Characters beyond the presented length are compared with zero, so the loop
                // always runs over the full expected length.
                var presentedChar = i < presented.Length ? (int)presented[i] : 0;
                difference |= presentedChar ^ expected[i];
            }
            return difference == 0;
        }
    }
}

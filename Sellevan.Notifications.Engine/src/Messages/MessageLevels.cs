/*
 * Converts between MessageLevel and the lowercase names in Names, using each name's position in
 * the array as the enum's numeric value.
 */
using System;

namespace Sellevan.Notifications.Engine.Messages
{
    public static class MessageLevels
    {
        // Which index is which level is MessageLevel; never reorder one without
        // the other.
        public static readonly string[] Names = { "info", "notice", "warning", "critical" };

        /// <summary>
        /// Trims and lowercases before comparing, so " Warning " gives index 2. On failure,
        /// including null or blank input, level stays Info and false is returned.
        /// </summary>
        public static bool TryParse(string value, out MessageLevel level)
        {
            level = MessageLevel.Info;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            var wanted = value.Trim().ToLowerInvariant();
            for (var i = 0; i < Names.Length; i++)
            {
                if (Names[i] == wanted)
                {
                    level = (MessageLevel)i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Casts the level to int, so an undefined value such as (MessageLevel)4 throws.
        /// </summary>
        public static string ToName(this MessageLevel level)
        {
            var index = (int)level;
            if (index < 0 || index >= Names.Length)
            {
                throw new ArgumentOutOfRangeException("level", level, "Unknown message level.");
            }
            return Names[index];
        }
    }
}

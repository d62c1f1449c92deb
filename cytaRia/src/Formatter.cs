using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace cytaRia
{
    /// <summary>
    /// Short human-readable texts for sizes, durations and names, in the current culture.
    /// </summary>
    public static class Formatter
    {
        static readonly string[] byteUnits = { "B", "KB", "MB", "GB", "TB" };
        static readonly Regex pascalCaseWord = new Regex("[A-Z]+(?![a-z])|[A-Z]?[a-z]+|[0-9]+");

        /// <summary>
        /// The length in the largest unit (of 1024 the previous) that keeps the number at least 1,
        /// for example "1.5 GB"; without the fraction rounded to a whole number ("2 GB").
        /// </summary>
        public static string RoundByteLength(long length, bool withFraction)
        {
            double value = length;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < byteUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString(withFraction ? "0.#" : "0") + " " + byteUnits[unit];
        }

        /// <summary>
        /// The time span rounded to whole seconds, as "h:mm:ss", or "m:ss" below an hour.
        /// </summary>
        public static string RoundTimeSpan(TimeSpan timeSpan)
        {
            var rounded = TimeSpan.FromSeconds(Math.Round(timeSpan.TotalSeconds));
            int hours = (int)rounded.TotalHours;
            return hours > 0
                ? string.Format("{0}:{1:00}:{2:00}", hours, rounded.Minutes, rounded.Seconds)
                : string.Format("{0}:{1:00}", rounded.Minutes, rounded.Seconds);
        }

        /// <summary>
        /// The word for one item when count is 1, otherwise the plural, which defaults to the word
        /// with an "s".
        /// </summary>
        public static string ToPluralIfNeeded(int count, string word, string plural)
        {
            return count == 1 ? word : plural ?? word + "s";
        }

        /// <summary>
        /// The words of a PascalCase name: "AutoExposurePriority" gives Auto, Exposure, Priority;
        /// a run of capitals stays one word ("HDRMode" gives HDR, Mode).
        /// </summary>
        public static string[] SplitPascalCase(string name)
        {
            return pascalCaseWord.Matches(name).Cast<Match>().Select(m => m.Value).ToArray();
        }

        public static string ToYesNo(bool value)
        {
            return value ? "Yes" : "No";
        }
    }
}

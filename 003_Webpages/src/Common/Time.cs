/*
 * Formats UTC date-time text for display, either as local time or as the time elapsed since then.
 */
using System;
using System.Globalization;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    public class Time
    {
        /// <summary>
        /// Text without an offset is read as UTC in invariant format and shown as local time in the
        /// UI culture. Unparseable text comes back unchanged.
        /// </summary>
        public static String convertUTCtoLocal(String datetime)
        {
            DateTime converted = new DateTime();

            if(DateTime.TryParse(datetime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out converted))
                return TimeZone.CurrentTimeZone.ToLocalTime(converted).ToString(CultureInfo.CurrentUICulture);
            else
                return datetime;
        }

        public static String convertUTCtoTimespan(String datetime)
        {
            // An empty value or the 1900 placeholder date gives an empty string.
            if (String.IsNullOrEmpty(datetime) || datetime == "1/1/1900 12:00:00 AM")
                return "";

            try
            {
                // The text is parsed with the current culture and subtracted from UtcNow.
                // Unparseable text ends in the catch and returns an empty string.
                TimeSpan elapsed = DateTime.UtcNow - Convert.ToDateTime(datetime);
                String days = elapsed.Days.ToString();
                String hours = elapsed.Hours.ToString();
                String minutes = elapsed.Minutes.ToString();
                String seconds = elapsed.Seconds.ToString();
                // The largest non-zero unit wins and the rest is dropped. 1 day 5 hours gives "1
                // Day", 2 hours 30 minutes gives "2 Hours", and 45 seconds gives the
                // less-than-a-minute text.
                if (days != "0")
                {
                    if (days == "1")
                        return (days + " Day");
                    else
                        return (days + " Days");
                }
                else if (hours != "0")
                {
                    if (hours == "1")
                        return (hours + " Hour");
                    else
                        return (hours + " Hours");
                }
                else if (minutes != "0")
                {
                    if (minutes == "1")
                        return (minutes + " Minute");
                    else
                        return (minutes + " Minutes");
                }
                else {
                    return ("Less than a minute ago");
                }
            }
            catch { return ""; }
        }
    }
}

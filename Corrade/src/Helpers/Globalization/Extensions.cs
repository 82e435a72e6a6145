/*
 * Holds a DateTime extension that treats any value as local time, whatever its Kind, and converts
 * it to UTC. It also holds a Description attribute whose text is looked up by key in the Strings
 * resources when the attribute is built.
 */
using System;
using System.ComponentModel;
using System.Resources;
using Corrade.Properties;

namespace Corrade.Helpers.Globalization
{
    public static class Extensions
    {
        public static DateTime ToUTC(this DateTime localTime)
        {
            localTime = DateTime.SpecifyKind(localTime, DateTimeKind.Local);
            return TimeZoneInfo.ConvertTime(localTime, TimeZoneInfo.Utc);
        }
    }

    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        public LocalizedDescriptionAttribute(string key) : base(Localize(key))
        {
        }

        private static string Localize(string key)
        {
            return Strings.ResourceManager.GetString(key);
        }
    }
}

/*
 * Assembly-level attribute that takes a build date as text and exposes it parsed as a DateTime.
 */
namespace BuildTools
{
    using System;

    #nullable enable

    [AttributeUsage(AttributeTargets.Assembly)]
    internal class BuildDateTimeAttribute : Attribute
    {
        public BuildDateTimeAttribute(string date)
        {
            // DateTime.Parse uses the current culture and throws FormatException on a malformed
            // string.
            this.Built = DateTime.Parse(date);
        }

        public DateTime Built { get; }
    }

    #nullable disable
}

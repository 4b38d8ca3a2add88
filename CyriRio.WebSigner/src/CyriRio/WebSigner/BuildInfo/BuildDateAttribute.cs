/*
 * Assembly-level attribute that parses a build timestamp string once, with the licence reader's
 * expiry parser, and returns it as a DateTime.
 */
using System;
using Licensing;

namespace CyriRio.WebSigner.BuildInfo
{
    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class BuildDateAttribute : Attribute
    {
        private readonly DateTime _Time;

        public BuildDateAttribute(string value)
        {
            var time = LicenseReader.ParseExpiry(value);
            // A null parse result throws here, so a malformed string fails when the attribute is
            // constructed, not later in GetBuildDate.
            if (time == null)
                throw new FormatException("The format of the time string '" + value + "' is wrong");

            _Time = time.Value;
        }
        public DateTime GetBuildDate() { return _Time; }
    }
}

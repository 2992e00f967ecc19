using System;

namespace AzureInfraLib
{
    /// <summary>
    /// Names for new Azure resources: the prefix in lower case followed by random hexadecimal characters.
    /// </summary>
    public static class ResourceNamer
    {
        /// <summary>
        /// Make a random resource name of maxLength characters; a prefix that leaves less than three
        /// random characters is cut, so that each call gives a new name.
        /// </summary>
        /// <param name="prefix">start of the name</param>
        /// <param name="maxLength">length of the name</param>
        public static string RandomResourceName(string prefix, int maxLength)
        {
            string name = prefix.ToLowerInvariant();
            // Math.Max keeps the cut at zero or more when maxLength is under 3. For example,
            // "MyApp" with maxLength 6 becomes "mya" plus three hex characters.
            name = name.Substring(0, Math.Min(name.Length, Math.Max(0, maxLength - 3)));
            while (name.Length < maxLength)
            {
                // A GUID in "N" form gives 32 hex characters, so longer names take several GUIDs.
                name += Guid.NewGuid().ToString("N").Substring(0, Math.Min(32, maxLength - name.Length));
            }
            return name;
        }
    }
}

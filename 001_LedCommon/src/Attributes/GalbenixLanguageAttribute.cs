/*
 * Attaches a code name and a display name to enum fields; AllowMultiple lets one field carry
 * several such pairs.
 */
using System;

namespace Led.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class GalbenixLanguageAttribute : Attribute
    {
        public string DisplayName { get; set; }

        public string Name { get; set; }

        public GalbenixLanguageAttribute(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }
    }
}

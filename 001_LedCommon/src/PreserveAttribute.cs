using System;

namespace Led.Common
{
	/// <summary>
	/// The Preserve attribute instructs the Xamarin.iOS linker that the annotated element should not be removed during mtouch linking.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        /// <summary>
        /// The linker matches this attribute by name, so keep these names.
        /// </summary>
        public bool AllMembers;
        public bool Conditional;
   }
}

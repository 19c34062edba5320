#pragma warning disable 1591

namespace Led.Droid {
	
	
	/// <summary>
	///  Auto-generated class for resource and asset access, don't modify this file
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Resource Designer", "1.0.0.0")]
	public partial class Resource {
    }
}
#pragma warning restore 1591

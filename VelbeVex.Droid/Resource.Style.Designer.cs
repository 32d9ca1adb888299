#pragma warning disable 1591

namespace VelbeVex.Droid {
	
	
	/// <summary>
	/// Helper class that provides an abstraction on top of App Resources.
	/// </summary>
	public partial class Resource {
		
		public partial class Style {
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591

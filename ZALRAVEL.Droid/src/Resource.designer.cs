#pragma warning disable 1591

namespace ZALRAVEL.Droid {
	
	
	/// <summary>The app's Android resource ids that the code names.</summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource {
		
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public partial class Drawable {
			
			public const int notification_icon = 2130837504;
			
			private Drawable() {
			}
		}
		
		public partial class Layout {
			
			public const int Tabbar = 2130903040;
			
			public const int Toolbar = 2130903041;
			
			private Layout() {
			}
		}
	}
}
#pragma warning restore 1591

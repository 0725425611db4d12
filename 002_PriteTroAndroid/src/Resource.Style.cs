#pragma warning disable 1591

namespace PriteTro.Droid {
	//[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.2.0.155")]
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

#pragma warning disable 1591

namespace PriteTro.Droid {
	
	
	/// <summary>
	///  AAPT generated file Permettant de référencer toutes les ressources du projet Android dans le code C#
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.2.0.155")]
	public partial class Resource {
		static Resource() {
			Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}

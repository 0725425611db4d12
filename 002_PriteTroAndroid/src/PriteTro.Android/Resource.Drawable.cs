#pragma warning disable 1591

namespace PriteTro.Droid {
	// Resource ids come from aapt in the real build; until the Android resources are added, the one id that the code names.
	public partial class Resource {

		public partial class Drawable {

			public const int icons8_camel_48 = 0x7f080001;
		}
	}
}
#pragma warning restore 1591

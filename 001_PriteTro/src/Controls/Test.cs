/*
 * Holds one string, set by the constructor and changeable afterwards.
 */
using Xamarin.Forms;

namespace PriteTro.Controls
{
	public class Test
	{
		public Test (string str)
		{
			this.str = str;
		}
		public string str { get; set;}
	}
}

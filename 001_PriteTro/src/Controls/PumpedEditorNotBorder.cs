/*
 * Editor subclass that adds no members of its own.
 */
using Xamarin.Forms;

namespace PriteTro.Controls
{
	public class PumpedEditorNotBorder : Editor
	{
		public PumpedEditorNotBorder()
		{
		}
	}
}

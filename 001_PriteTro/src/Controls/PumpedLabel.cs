/*
 * Label subclass that adds only a settable HoverColor property.
 */
using Xamarin.Forms;

namespace PriteTro.Controls
{
	public class PumpedLabel : Label
	{
        public Color HoverColor { get; set; }
    }
}

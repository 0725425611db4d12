/*
 * TableView subclass that adds no members of its own.
 */
using Xamarin.Forms;

namespace PriteTro.Controls
{
	public class PumpedTableView : TableView
	{
		public PumpedTableView()
		{
		}
	}
}

/*
 * A scroll view that asks the page given to its constructor to load more items whenever a scroll
 * brings it to within one unit of the bottom.
 */
using Xamarin.Forms;

namespace PriteTro.Views
{
    public class FlexScrollView : ScrollView
    {
        private FlexCollectionPage curPage;

        public FlexScrollView(FlexCollectionPage page)
        {
            curPage = page;
            this.Scrolled += OnScrolled;
        }

        private void OnScrolled(object sender, ScrolledEventArgs e)
        {
            FlexScrollView view = (sender as FlexScrollView);
            if (view != null)
            {
                // For example, with content 1000 tall and a view 400 tall, the furthest ScrollY is
                // 600, so this fires once ScrollY reaches 599.
                if ((view.ContentSize.Height - view.Height) <= (e.ScrollY + 1))
                {
                     curPage.LoadMore(0);
                }
            }
        }
    }
}

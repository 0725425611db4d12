using Xamarin.Forms;

namespace PriteTro.Controls
{
    // The app's own CarouselPage (a hook for a platform renderer); TimeTrackerTasksPage uses it as its base.
    public class PumpedCarouselPage : CarouselPage
    {
    }
}

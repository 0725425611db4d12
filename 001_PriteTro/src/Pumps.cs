/*
 * Navigation helpers. An extension sets the iOS back button text on a page, and a factory builds
 * pages of optional modules from type names through reflection. When a named type cannot be found,
 * the factory returns null, so callers must handle a missing page.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;

using PriteTro.Resources;
using PriteTro.Views;

namespace PriteTro
{
    public static class Pumps
    {
        public static Page NavigationSpecifics(this Page page)
        {
            if (Device.RuntimePlatform == Device.iOS) { Xamarin.Forms.NavigationPage.SetBackButtonTitle(page, Language.Back); }
            // Returns the same page so calls can be chained.
            return page;
        }

        // reflection access to MODULE_TimeTracker
        public static async Task<Page> GetReflectivePage(string type)
        {
            Page page = null;
            switch (type)
            {
                case "time":
                    // Type.GetType with a name that is not assembly-qualified searches only the
                    // calling assembly and the core library. A type in another assembly is
                    // therefore not found, and page stays null.
                    Type ttracker = Type.GetType("PriteTro.Views.TimeTrackerPage");
                    if(ttracker != null)
                    page = Activator.CreateInstance(ttracker) as Page;
                    break;
                case "tasks":
                    Type taskspage = Type.GetType("PriteTro.Schedule.Views.TasksPage");
                    if (taskspage != null)
                        page = Activator.CreateInstance(taskspage) as Page;
                    break;
                case "schedule":
                    Type schedulemodule = Type.GetType("PriteTro.Schedule.ScheduleTools");
                    if(schedulemodule != null)
                    {
                        // If OpenSchedule is missing, the Invoke call throws on a null reference.
                        // If it returns something other than a Task<Page>, awaiting the null
                        // result throws as well.
                        MethodInfo scheduleinfo = schedulemodule.GetMethod("OpenSchedule",
                        BindingFlags.Public | BindingFlags.Static);
                        page = await (scheduleinfo.Invoke(null, null) as Task<Page>);
                    }
                    break;
            }
            // An unknown key returns null.
            return page;
        }
    }
}

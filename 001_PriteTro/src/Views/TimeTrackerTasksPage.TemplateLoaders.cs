namespace PriteTro.Views
{
    // The item templates of the project and task lists that InitializeComponent asks for.
    public partial class TimeTrackerTasksPage
    {
        /// <summary>
        /// Each loader builds the same cell that ApplyListTemplates sets for that list. Headers
        /// take no taps.
        /// </summary>
        private object LoadProjectGroupHeaderTemplate()
        {
            return CreateLabelCell("Key", "SecondaryText", null);
        }

        /// <summary>
        /// A tapped project row goes to ProjectEntry_Tapped, which moves the carousel to the task
        /// page.
        /// </summary>
        private object LoadProjectItemTemplate()
        {
            return CreateLabelCell("Name", "Text", ProjectEntry_Tapped);
        }

        private object LoadTaskGroupHeaderTemplate()
        {
            return CreateLabelCell("Key", "SecondaryText", null);
        }

        /// <summary>
        /// A tapped task row goes to TaskEntry_Tapped, which moves the carousel to the edit page.
        /// </summary>
        private object LoadTaskItemTemplate()
        {
            return CreateLabelCell("Name", "Text", TaskEntry_Tapped);
        }
    }
}

// Namespaces named by the using directives of the TimeTrackerTasksPage parts; nothing else declares them.
namespace PriteTro.MirirelAPI { }
namespace PriteTro.Points.Util { }
namespace PriteTro.TimeTracker.Views { }
namespace PriteTro.TimeTracker.Entities { }
namespace PriteTro.TimeTracker.ViewModels { }
namespace PriteTro.Util { }
namespace PriteTro.Properties { }
namespace PriteTro.DataObjects { }
namespace PriteTro.DataSources { }

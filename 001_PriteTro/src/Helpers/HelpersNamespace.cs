// Declared empty: CollectionCardPage and TimeTrackerTasksPage import this namespace and use nothing from it.
namespace PriteTro.Helpers
{
}

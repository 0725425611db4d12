// Declared empty: ListFiltersMKII imports this namespace and uses nothing from it.
namespace PriteTro.CollectionStuff.Services
{
}

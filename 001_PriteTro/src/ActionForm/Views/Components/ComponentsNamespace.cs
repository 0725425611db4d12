// Declared empty: ActionFormDbSelectDialog imports this namespace and uses nothing from it.
namespace PriteTro.ActionForm.Views.Components
{
}

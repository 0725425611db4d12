// Declared only because a `using` line names this namespace; nothing from it is used.
namespace PriteTro.Data.Models
{
}

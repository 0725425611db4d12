// Stand-in for EmbedIO: the namespace FlexCollectionPage imports; nothing from it is used.
namespace EmbedIO
{
}

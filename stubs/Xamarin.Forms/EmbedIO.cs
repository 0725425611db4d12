// Stand-in for EmbedIO: the namespace FlexCollectionPage imports; nothing from it is used, so it holds one marker type.
namespace EmbedIO
{
    public static class EmbedIOStandIn { }
}

namespace PriteTro.Models
{
    public class UpdateAppItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
    }

    public class UpdateLinkItem
    {
        public string Platform { get; set; }
        public string Link { get; set; }
    }

    public class TabItem
    {
        public TabItem(string id, string title)
        {
            Id = id;
            Title = title;
        }
        /// <summary>
        /// Fixed at construction; only Title can change afterwards.
        /// </summary>
        public string Id { get; }
        public string Title { get; set; }
    }

    // A page that unhooks its handlers when it leaves the navigation stack.
    public interface IMuddy
    {
        void Cleanse();
    }
}

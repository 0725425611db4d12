namespace PriteTro
{
    // The platform part of the app (DependencyService).
    public interface IFork
    {
        /// <summary>
        /// linger and image are optional; a call with only a message passes false and null.
        /// </summary>
        void Toast(string message, bool linger = false, string image = null);
        string Support();
        void SetBadge(int i);
    }
}

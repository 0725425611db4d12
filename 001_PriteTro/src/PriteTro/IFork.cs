using System.Threading.Tasks;

namespace PriteTro
{
    // The platform part of the app (DependencyService).
    public interface IFork
    {
        void SetUpHub(bool Subscribe, string token, string[] tags);
        string[] GetVersion();
        void Toast(string message, bool linger = false, string image = null);
        string LocalFolderPath();
        Task<bool> LaunchAlienApp(string url);
        string Support();
        void SetBadge(int i);
    }
}

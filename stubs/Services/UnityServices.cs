// Stand-in for Unity Gaming Services Core (Unity.Services.Core): nothing to set up on this machine.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public class InitializationOptions
    {
    }

    public static class UnityServices
    {
        public static Task InitializeAsync(InitializationOptions options)
        {
            return Task.CompletedTask;
        }
    }
}

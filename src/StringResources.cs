// Stand-in for the project's hidden string table. It decodes nothing and holds no text: every id
// reads as null, which PropertyChangedEventArgs takes as "all properties changed".
namespace Monitoring
{
    internal static class StringResources
    {
        public static string ReadString(int id)
        {
            return null;
        }
    }
}

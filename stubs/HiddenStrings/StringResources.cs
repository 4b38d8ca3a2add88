// Stand-in for the hidden string table of CyriRio.WebSigner (part 002). It decodes nothing:
// every text is the placeholder "#" + id, so code that reads these texts runs on the placeholder.
namespace Strings
{
    internal static class StringResources
    {
        public static string GetString(int id)
        {
            return "#" + id;
        }
    }
}

// Stand-in for the hidden string tables of CyriRio.WebSigner.Client (part 003). It decodes
// nothing: every text is the placeholder "#" + id, and cif() does nothing.
namespace ao
{
    internal static class ResourceStrings
    {
        public static string cis(int id)
        {
            return "#" + id;
        }

        public static void cif()
        {
        }
    }
}

namespace Bootstrap2
{
    internal static class ResourceStrings
    {
        public static string cis(int id)
        {
            return "#" + id;
        }

        public static string GetString(int id)
        {
            return cis(id);
        }
    }
}

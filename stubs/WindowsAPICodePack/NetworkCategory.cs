// Stand-in for the Windows API Code Pack's network list types (Microsoft.WindowsAPICodePack.Net).
// Only the category enum is here: the Windows network list it comes from cannot be reached, so
// MelteNix shows every category as Unknown.
namespace Microsoft.WindowsAPICodePack.Net
{
    public enum NetworkCategory
    {
        Public,
        Private,
        Authenticated
    }
}

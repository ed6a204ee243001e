// Stand-in for the Lanvero licence server client: it always refuses, so the program stays in its restricted mode.
namespace LanveroLicenseSystem
{
    public static class LanveroLicenseSystemLibraryClient
    {
        // The ref arguments are left unchanged.
        public static bool CheckLicense(string licStr, ref string product, ref string version, ref string userName, ref string userInfo, string platform)
        {
            return false;
        }
    }
}

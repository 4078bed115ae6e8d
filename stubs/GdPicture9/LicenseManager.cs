// Stand-in for the GdPicture9 toolkit's LicenseManager and status codes. It holds no key and
// accepts none.
namespace GdPicture9
{
    public enum GdPictureStatus
    {
        OK = 0,
        GenericError = 1
    }

    public class LicenseManager
    {
        public bool RegisterKEY(string key) => false;
    }
}

// Stand-in for Syncfusion (licence registration, presentation and PDF-to-image libraries), which this
// machine can't have: the types and members the app calls, doing nothing the real libraries would.

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>Accepts the key and does nothing with it.</summary>
        public static void RegisterLicense(string licenseKey) { }
    }
}

namespace Syncfusion.Presentation
{
    // The app imports this namespace; this type only makes it exist.
    internal static class NamespacePlaceholder
    {
    }
}

namespace Syncfusion.PdfToImageConverter
{
    // The app imports this namespace; this type only makes it exist.
    internal static class NamespacePlaceholder
    {
    }
}

using System.Globalization;
using System.Resources;

namespace RDPFileLib.Properties
{
    /// <summary>
    /// Strongly typed access to the strings of Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager =>
            resourceManager ?? (resourceManager = new ResourceManager("RDPFileLib.Properties.Resources", typeof(Resources).Assembly));

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// Nie wybrano certyfikatu do podpisu
        /// </summary>
        internal static string Nie_wybrano_certyfikatu_do_podpisu => ResourceManager.GetString("Nie_wybrano_certyfikatu_do_podpisu", Culture);

        /// <summary>
        /// Nie powiodło się kopiowanie {0} do {1}
        /// </summary>
        internal static string Nie_powiodlo_sie_kopiowanie_0_do_1 => ResourceManager.GetString("Nie_powiodlo_sie_kopiowanie_0_do_1", Culture);
    }
}

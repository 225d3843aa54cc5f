// Stand-in for System.Security.Cryptography.X509Certificates.X509Certificate2UI, compiled into
// ESprawozdania.XAdES only (this source type wins over the referenced one, warning CS0436). Mono's
// own throws NotImplementedException and the Windows certificate picker is not here: the picker
// takes the first certificate offered, and gives an empty collection when none is.
using System;

namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            var chosen = new X509Certificate2Collection();
            if (certificates.Count > 0)
                chosen.Add(certificates[0]);
            return chosen;
        }
    }
}

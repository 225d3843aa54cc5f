using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tests that use the Mono configuration folder of UserCertificates or the client's disk of
    /// ClientDisk run as one collection; both folders are removed when it is done.
    /// </summary>
    [CollectionDefinition(Name)]
    public class TestFolders : ICollectionFixture<TestFolders>, System.IDisposable
    {
        public const string Name = "TestFolders";

        public void Dispose()
        {
            foreach (var folder in new[] { UserCertificates.Config, ClientDisk.Root })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}

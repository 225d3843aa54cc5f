using System;
using System.Diagnostics;
using System.IO;
using ESprawozdania.Integration;

namespace Tests
{
    /// <summary>
    /// Mono keeps the current user's certificate stores under the configuration folder: the tests
    /// point it at a folder of their own, where the test CA is trusted and the Windows store name
    /// "MY" is the same store as "My" (Mono's store names are case-sensitive folders).
    /// </summary>
    public static class UserCertificates
    {
        public const string Password = "test";
        public const string SignerThumbprint = "E22345C291B2C7516ECADCDCFC783A931F24E59F";
        public const string NoKeyThumbprint = "F0BF3E69A0C76274F327F3360F59B2B142407D01";

        public static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        public static readonly string Config = Path.Combine(Path.GetTempPath(), "tests-config-" + Guid.NewGuid().ToString("N"));
        private static string My => Path.Combine(Config, ".mono", "certs", "My");

        static UserCertificates()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            Directory.CreateDirectory(My);
            Run("ln", "-s My " + Path.Combine(Config, ".mono", "certs", "MY"));
            var trust = Directory.CreateDirectory(Path.Combine(Config, ".mono", "new-certs", "Trust"));
            File.Copy(Path.Combine(Data, "ca.pem"), Path.Combine(trust.FullName, "d907aae9.0"));
        }

        /// <summary>
        /// Empties CurrentUser\My, then adds the given files to it (a .pfx with its private key).
        /// </summary>
        public static void Only(params string[] files)
        {
            foreach (var f in Directory.GetFiles(My)) File.Delete(f);
            foreach (var f in files)
                Run("certmgr", (f.EndsWith(".pfx") ? "-add -c -p " + Password : "-add -c") + " My " + Path.Combine(Data, f));
        }

        public static string Log(string firma, string aplikacja)
        {
            var plik = Path.Combine(Config, firma, aplikacja, "Logi", DateTime.Now.ToString("dd.MM.yyyy") + ".log");
            return File.Exists(plik) ? File.ReadAllText(plik) : "";
        }

        public static Process Run(string program, string arguments)
        {
            var p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            p.WaitForExit();
            return p;
        }
    }
}

/*
 * Sets the logger settings, passes every command-line argument to XAdESSignature.PodpiszSBB and
 * returns XAdESSignature.exitCode; any exception sets that code to 1 and writes its message to
 * standard error.
 */
using System;
using ESprawozdania.Integration;

namespace ESprawozdania.XAdES
{
    /// <summary>
    /// ESprawozdania.XAdES.exe INPUT.xml OUTPUT.xml [THUMBPRINT]: signs INPUT into OUTPUT.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Set first, since the logger reads these on every write.
            LoggerParameters.NazwaFirmy = "ESprawozdania";
            LoggerParameters.NazwaAplikacji = "ESprawozdania.XAdES";
            LoggerParameters.IleDniZachowacLogi = 30;
            try
            {
                XAdESSignature.PodpiszSBB(args);
            }
            catch (Exception e)
            {
                XAdESSignature.exitCode = 1;
                Console.Error.WriteLine(e.Message);
            }
            return XAdESSignature.exitCode;
        }
    }
}

namespace ESprawozdania.Integration
{
    /// <summary>
    /// Settings that the Logger of ESprawozdania.Wspolne reads on every write: the company and
    /// application names form the log folder, and IleDniZachowacLogi says how many days logs are
    /// kept (zero or less turns exception logging off). Each program sets them at its start.
    /// </summary>
    public static class LoggerParameters
    {
        public static string NazwaFirmy { get; set; }

        public static string NazwaAplikacji { get; set; }

        public static int IleDniZachowacLogi { get; set; }
    }
}

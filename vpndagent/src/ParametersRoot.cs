/*
 * Plain field holders filled by Parameters.ParseRootFromFile, one class per element of the
 * parameters file, nested the way the XML is. Every leaf holds the element's raw inner text, or
 * null when the element is missing. Numbers, flags and times stay as strings for callers to
 * convert.
 */
namespace vpndagent
{
    public class ParametersRoot
    {
        public string AgentId;
        public string Watermark;
        public string CommandFile;
        public string StartTime;
        public string CheckForNewCommandsMinutes;
        public string TimeToLiveDays;
        /// <summary>
        /// After parsing, these three are never null, though their fields may be.
        /// </summary>
        public InstallProduct InstallProduct;
        public UninstallProduct UninstallProduct;
        public RunRocKeySetup RunRocKeySetup;
    }

    public class InstallProduct
    {
        public string Productid;
        public string Productversion;
        public string ProductSourcex64;
        public string ProductSourcex86;
        public Netframework Netframework;
        public Kbpacket Kbpacket;
        public Reboot Reboot;
    }

    public class Netframework
    {
        public string Version;
        public string InstallIfRequired;
        public string Sourcex64;
        public string Sourcex86;
    }

    public class Kbpacket
    {
        public string Number;
        public string InstallIfRequired;
        public string Sourcex64;
        public string Sourcex86;
    }

    /// <summary>
    /// Used by both InstallProduct and UninstallProduct, each read from its own Reboot child
    /// element.
    /// </summary>
    public class Reboot
    {
        public string NotifyUserIfRequired;
        public string NotifyPeriodMinutes;
    }

    public class UninstallProduct
    {
        public string Productid;
        public string KeepUserData;
        public Reboot Reboot;
    }

    public class RunRocKeySetup
    {
        public string ProductId;
        public string LoadConfig;
        public string ConfigFile;
        public Run Run;
    }

    public class Run
    {
        public string Type;
        public string NotifyUserIfManual;
        public string NotifyPeriodMinutes;
    }
}

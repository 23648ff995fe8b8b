/*
 * Holds the agent's parameters file as an XmlDocument, loaded once in the constructor, and copies
 * its values into the plain Data tree through ParseRootFromFile. ModifyXml and AddElement change
 * the document and save the whole file each time, and GetElement reads from the same document. One
 * static lock orders these reads and writes. The constructor makes sure /Root/Temp exists before
 * it passes this object and the report to AgentTools.GetOrSetStartState.
 */
using System.Xml;

namespace vpndagent
{
    // Обертка файла parameters.private.xml
    public class Parameters
    {
        /// <summary>
        /// The lock is static, so instances over the same file also take turns. Monitor locks are
        /// reentrant, which lets ModifyXml call AddElement while it holds the lock.
        /// </summary>
        private static readonly object _syncObject = new object();

        public ParametersRoot Data = new ParametersRoot();
        private readonly string _pathToFile;
        private readonly XmlDocument _xmlDoc = new XmlDocument();

        public Parameters(string pathToFile, ref Report report)
        {
            _pathToFile = pathToFile;
            // Load throws if the file is missing or is not well-formed XML, and then construction
            // fails.
            _xmlDoc.Load(pathToFile);

            LogWrapper.WriteLine("Parsing parameters.xml");
            ParseRootFromFile();

            // Состояние службы хранится в /Root/Temp
            if (GetElement("/Root/Temp") == null)
                ModifyXml("/Root/Temp", "");

            AgentTools.GetOrSetStartState(this, ref report);
        }

        public void ParseRootFromFile()
        {
            // Reads from the document loaded in the constructor, not from the file on disk.
            // Without a Root element, xRoot is null and the next access throws. A missing child
            // element leaves its field null.
            XmlNode xRoot = _xmlDoc.GetElementsByTagName("Root")[0];

            Data.AgentId = xRoot["AgentId"]?.InnerText;
            Data.Watermark = xRoot["Watermark"]?.InnerText;
            Data.CommandFile = xRoot["CommandFile"]?.InnerText;
            Data.StartTime = xRoot["StartTime"]?.InnerText;
            Data.CheckForNewCommandsMinutes = xRoot["CheckForNewCommandsMinutes"]?.InnerText;
            Data.TimeToLiveDays = xRoot["TimeToLiveDays"]?.InnerText;

            var install = xRoot["InstallProduct"];
            // The section objects are always created, even when a section is absent. Callers can
            // therefore read Data.InstallProduct.Netframework.Version and get null instead of an
            // exception.
            Data.InstallProduct = new InstallProduct
            {
                Productid = install?["ProductId"]?.InnerText,
                Productversion = install?["ProductVersion"]?.InnerText,
                ProductSourcex64 = install?["ProductSourcex64"]?.InnerText,
                ProductSourcex86 = install?["ProductSourcex86"]?.InnerText,
                Netframework = new Netframework
                {
                    Version = install?["NetFramework"]?["Version"]?.InnerText,
                    InstallIfRequired = install?["NetFramework"]?["InstallIfRequired"]?.InnerText,
                    Sourcex64 = install?["NetFramework"]?["Sourcex64"]?.InnerText,
                    Sourcex86 = install?["NetFramework"]?["Sourcex86"]?.InnerText
                },
                Kbpacket = new Kbpacket
                {
                    Number = install?["KbPacket"]?["Number"]?.InnerText,
                    InstallIfRequired = install?["KbPacket"]?["InstallIfRequired"]?.InnerText,
                    Sourcex64 = install?["KbPacket"]?["Sourcex64"]?.InnerText,
                    Sourcex86 = install?["KbPacket"]?["Sourcex86"]?.InnerText
                },
                Reboot = GetReboot(install)
            };

            var uninstall = xRoot["UninstallProduct"];
            Data.UninstallProduct = new UninstallProduct
            {
                Productid = uninstall?["ProductId"]?.InnerText,
                KeepUserData = uninstall?["KeepUserData"]?.InnerText,
                Reboot = GetReboot(uninstall)
            };

            var rks = xRoot["RunRocKeySetup"];
            Data.RunRocKeySetup = new RunRocKeySetup
            {
                ProductId = rks?["ProductId"]?.InnerText,
                LoadConfig = rks?["LoadConfig"]?.InnerText,
                ConfigFile = rks?["ConfigFile"]?.InnerText,
                Run = new Run
                {
                    Type = rks?["Run"]?["Type"]?.InnerText,
                    NotifyUserIfManual = rks?["Run"]?["NotifyUserIfManual"]?.InnerText,
                    NotifyPeriodMinutes = rks?["NotifyPeriodMinutes"]?.InnerText
                }
            };
        }

        private static Reboot GetReboot(XmlElement command)
        {
            return new Reboot
            {
                NotifyUserIfRequired = command?["Reboot"]?["NotifyUserIfRequired"]?.InnerText,
                NotifyPeriodMinutes = command?["Reboot"]?["NotifyPeriodMinutes"]?.InnerText
            };
        }

        public void AddElement(string rootPath, string addElement, string value)
        {
            lock (_syncObject)
            {
                LogWrapper.WriteLine("Parameters.xml: Adding element " + addElement + ". Value - " + value);

                // If rootPath matches nothing, the element is not appended, but the file is still
                // saved.
                XmlNode xRoot = _xmlDoc.SelectSingleNode(rootPath);
                XmlNode xAddNode = _xmlDoc.CreateElement(addElement);

                xAddNode.InnerText = value;

                if (xRoot != null) xRoot.AppendChild(xAddNode);

                _xmlDoc.Save(_pathToFile);
            }
        }

        public void ModifyXml(string pathInXml, string newValue, bool log = true)
        {
            lock (_syncObject)
            {
                XmlNode xRoot = _xmlDoc.SelectSingleNode(pathInXml);
                if (xRoot != null)
                {
                    if (log)
                        LogWrapper.WriteLine("Parameters.xml: Changing " + pathInXml + ". New value - " + newValue);

                    xRoot.InnerText = newValue;
                    _xmlDoc.Save(_pathToFile);
                }
                else
                {
                    // A missing node is added under its parent, so "/Root/Temp" becomes an element
                    // Temp under "/Root". Only one level is created; if the parent is missing too,
                    // nothing is added.
                    int lastSlashIndex = pathInXml.LastIndexOf('/');

                    AddElement(pathInXml.Substring(0, lastSlashIndex),
                        pathInXml.Substring(lastSlashIndex + 1),
                        newValue);
                }
            }
        }

        public string GetElement(string pathInXml)
        {
            lock (_syncObject)
            {
                // Returns null when the path matches nothing, and an empty string for an empty
                // element.
                return _xmlDoc.SelectSingleNode(pathInXml)?.InnerText;
            }
        }
    }
}

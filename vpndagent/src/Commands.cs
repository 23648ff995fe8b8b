/*
 * Keeps a loaded commands XML document alongside a parsed CommandsRoot. The constructor loads the
 * file and fills Data either fully or with just the watermark. Later edits act on the XmlDocument
 * and save it to the same path at once, while Data changes only when callers change it. A static
 * lock shared by all instances serialises AddElement and ModifyXml.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace vpndagent
{
    public class Commands
    {
        private static readonly object _syncObject = new object();

        public CommandsRoot Data = new CommandsRoot();
        private readonly string _pathToFile;
        private XmlDocument _xmlDoc = new XmlDocument();

        /// <summary>
        /// When the file does not exist, nothing is loaded, _pathToFile stays null and Data keeps
        /// its empty command list. With onlyWatermark set, only Watermark is read, so CommandExists
        /// returns false.
        /// </summary>
        public Commands(string pathToFile, bool onlyWatermark = false)
        {
            if (File.Exists(pathToFile))
            {
                _pathToFile = pathToFile;
                _xmlDoc.Load(pathToFile);

                if (!onlyWatermark)
                {
                    LogWrapper.WriteLine("Parsing commands.xml");
                    ParseRootFromFile();
                }
                else
                    ParseOnlyWatermark();
            }
        }

        public bool CommandExists()
        {
            return Data.Commands.Count > 0;
        }

        /// <summary>
        /// Checks the XML, not Data: true when the first Root element still has a Command child.
        /// </summary>
        public bool CommandExistInFile()
        {
            XmlNode xRoot = _xmlDoc.GetElementsByTagName("Root")[0];

            return (xRoot["Command"] != null);
        }

        /// <summary>
        /// Removes only the first Command child of Root, and saves the document even when there was
        /// none.
        /// </summary>
        public void RemoveCommandFromXml()
        {
            XmlNode xRoot = _xmlDoc.GetElementsByTagName("Root")[0];

            if (xRoot["Command"] != null)
            {
                LogWrapper.WriteLine("Removing command from xml completed");
                xRoot.RemoveChild(xRoot["Command"]);
            }

            _xmlDoc.Save(_pathToFile);
        }
        
        public void ParseOnlyWatermark()
        {
            XmlNode xRoot = _xmlDoc.GetElementsByTagName("Root")[0];
            Data.Watermark = xRoot["Watermark"]?.InnerText;
        }

        public void ParseRootFromFile()
        {
            XmlNode xRoot = _xmlDoc.GetElementsByTagName("Root")[0];

            Data.Version = xRoot["Version"]?.InnerText;
            Data.Watermark = xRoot["Watermark"]?.InnerText;
            Data.Timestamp = xRoot["Timestamp"]?.InnerText;
            Data.Commands = new List<Command>();

            var xCommand = xRoot["Command"];

            if (xCommand != null)
            {
                Data.Commands.Add(GetCommand(xCommand));

                // Comments and other elements beside the commands are not commands.
                XmlNode xNode = xCommand;
                // Walks every later sibling of the first Command and keeps only Command elements,
                // so the list order matches the document order.
                while (xNode.NextSibling != null)
                {
                    xNode = xNode.NextSibling;
                    if (xNode is XmlElement xNext && xNext.Name == "Command")
                        Data.Commands.Add(GetCommand(xNext));
                }
            }
        }

        public Command GetCommand(XmlElement command)
        {
            Command comm = new Command()
            {
                OnError = new OnError()
            };

            comm.Number = command["Number"]?.InnerText;
            comm.Name = command["Name"]?.InnerText;
            // An absent id attribute gives an empty string, and an absent Name element gives null.
            comm.Id = command["Name"]?.GetAttribute("id");
            comm.OnError.Action = command["OnError"]?["Action"]?.InnerText;
            comm.OnError.NextCommand = command["OnError"]?["GoTo"]?.InnerText;

            return comm;
        }

        public void AddElement(string rootPath, string addElement, string value)
        {
            lock (_syncObject)
            {
                LogWrapper.WriteLine("Commands.xml: Adding element " + addElement + ". Value - " + value);

                XmlNode xRoot = _xmlDoc.SelectSingleNode(rootPath);
                XmlNode xAddNode = _xmlDoc.CreateElement(addElement);

                xAddNode.InnerText = value;

                // If rootPath matches no node, the new element is not attached, but the document
                // is still saved.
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
                        LogWrapper.WriteLine("Commands.xml: Changing " + pathInXml + ". New value - " + newValue);

                    xRoot.InnerText = newValue;
                    _xmlDoc.Save(_pathToFile);
                }
                else
                {
                    // A missing node is created only one level deep. "/Root/Temp/State" becomes
                    // AddElement("/Root/Temp", "State", value), so nothing is attached when
                    // /Root/Temp is missing too. AddElement takes the same lock again, which a
                    // lock allows on the thread that already holds it.
                    int lastSlashIndex = pathInXml.LastIndexOf('/');

                    AddElement(pathInXml.Substring(0, lastSlashIndex),
                        pathInXml.Substring(lastSlashIndex + 1),
                        newValue);
                }
            }
        }
    }
}

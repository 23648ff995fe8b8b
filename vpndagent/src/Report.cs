using System;
using System.IO;
using System.Text;
using System.Xml;

namespace vpndagent
{
    /// <summary>
    /// Keeps the status report as an in-memory XmlDocument mirrored to one file; every mutating
    /// call saves the whole document back to disk before returning.
    /// </summary>
    public class Report
    {
        #region Приватные поля класса

        /// <summary>
        /// Static, so the lock is shared by every Report instance, not just this one; it serializes
        /// access to each instance's document and file.
        /// </summary>
        private static readonly object _syncObject = new object();

        // путь к файлу отчета
        private string _pathToFile;

        // XmlDocument для работы с отчетом
        private readonly XmlDocument _xmlDoc = new XmlDocument();

        #endregion

        #region Публичные поля

        // Версия отчета
        public string Version = "1.0";

        #endregion

        #region Конструктор

        public Report(string pathToFile)
        {
            // A missing file is created as an empty Root document; an existing one is loaded as
            // is, so earlier values survive until overwritten.
            CreateOrLoadExisting(pathToFile);
        }

        #endregion

        #region Публичные методы класса

        /// <summary>
        /// Создает файл отчета или загружает существующий отчет
        /// </summary>
        /// <param name="pathToFile"></param>
        public void CreateOrLoadExisting(string pathToFile)
        {
            // The existence check and the file creation run outside the lock, so this path is not
            // guarded against another writer creating the same file.
            if (!File.Exists(pathToFile))
            {
                // если файла нет по указанному пути, создаем его
                var textWriter = new XmlTextWriter(pathToFile, Encoding.UTF8);
                // The new file holds only a declaration and an empty Root element, which is the
                // minimum the Load below and the /Root paths need.
                textWriter.WriteStartDocument();
                textWriter.WriteStartElement("Root");
                textWriter.WriteEndElement();
                textWriter.Close();
            }
            _pathToFile = pathToFile; //запоминаем путь

            // Load replaces the whole in-memory document, so nothing from a previously loaded
            // report is kept.
            lock (_syncObject)
                _xmlDoc.Load(pathToFile); //грузим все в _xmlDoc для удобного доступа и работы
        }

        /// <summary>
        /// Создание нового шаблона xml
        /// Добавляет информацию об агенте, системе, запускаемых командах и тд.
        /// </summary>
        /// <param name="commands"></param>
        /// <param name="parameters"></param>
        public void Init(Commands commands, Parameters parameters)
        {
            LogWrapper.WriteLine("Creating new report");

            // Информация об агенте
            ModifyXml("/Root/Version", Version);
            // Each value is set through ModifyXml, which creates the element when it is missing;
            // running Init again overwrites values in place instead of duplicating them.
            ModifyXml("/Root/Timestamp", Tools.GetCurrentTimeIso());
            ModifyXml("/Root/AgentID", parameters.Data.AgentId);
            ModifyXml("/Root/ParametersWatermark", parameters.Data.Watermark);
            ModifyXml("/Root/CommandsWatermark", commands.Data.Watermark);

            // Данные о системе
            ModifyXml("/Root/System", "");
            // These children rely on /Root/System having been created just above; ModifyXml only
            // creates the last path segment and does nothing useful when the parent is missing.
            ModifyXml("/Root/System/Version", Tools.GetOsVersion());
            ModifyXml("/Root/System/Architecture", Tools.GetOsArch());
            ModifyXml("/Root/System/ComputerName", Tools.GetDomainName());
            // Must come after /Root/System exists, because the user list is rebuilt under that
            // node.
            RefreshLoginedUsers();
            ModifyXml("/Root/System/SystemDiskFreeSpaceMb", Tools.GetSystemDiskFreeSpaceMb().ToString());

            // Информация о текущих командах
            ModifyXml("/Root/State", State.CurrentState);
            ModifyXml("/Root/ErrorCode", "0");
            ModifyXml("/Root/ErrorMsg", "");
            if (commands.CommandExists())
            {
                // Only the first command in the list is reported as current; CommandExists guards
                // the index, so an empty list never reaches Commands[0].
                ModifyXml("/Root/CurrentCommand", commands.Data.Commands[0].Name);
            }
            else
            {
                ModifyXml("/Root/CurrentCommand", "");
            }
            ModifyXml("/Root/CurrentStep", "");

            // Создание блоков для команд, которые могут выполняться
            AddInstallProductCommand(commands, parameters);
            // The result blocks are reset to NoResult and zero codes on every Init, discarding any
            // earlier results kept in the file.
            AddUninstallProductCommand(commands, parameters);
            AddRunRocKeySetup(commands, parameters);
        }

        /// <summary>
        /// Добавление блока ответа для команды InstallProduct
        /// </summary>
        /// <param name="commands"></param>
        /// <param name="parameters"></param>
        public void AddInstallProductCommand(Commands commands, Parameters parameters)
        {
            // Результат установки продукции
            ModifyXml("/Root/InstallProduct", "");
            // Parent elements are created with empty text before their children, because each
            // ModifyXml call can create only one missing level.
            ModifyXml("/Root/InstallProduct/Result", "NoResult");
            ModifyXml("/Root/InstallProduct/ResultCode", "0");
            ModifyXml("/Root/InstallProduct/ErrorCode", "0");
            ModifyXml("/Root/InstallProduct/ErrorMsg", "");

            // Результат установки .Net Framework (при условии, что в файле параметров была указана такая версия .NET Framework ) 
            ModifyXml("/Root/InstallProduct/NetFramework", "");
            // The parameters must carry the InstallProduct, Netframework and Kbpacket sections,
            // since a null section here throws before the block is complete.
            ModifyXml("/Root/InstallProduct/NetFramework/Version", parameters.Data.InstallProduct.Netframework.Version);
            ModifyXml("/Root/InstallProduct/NetFramework/Result", "NoResult");
            ModifyXml("/Root/InstallProduct/NetFramework/ResultCode", "0");
            ModifyXml("/Root/InstallProduct/NetFramework/ErrorCode", "0");
            ModifyXml("/Root/InstallProduct/NetFramework/ErrorMsg", "");

            // Результат установки KB пакета
            ModifyXml("/Root/InstallProduct/KbPacket", "");
            ModifyXml("/Root/InstallProduct/KbPacket/Number", parameters.Data.InstallProduct.Kbpacket.Number);
            ModifyXml("/Root/InstallProduct/KbPacket/Result", "NoResult");
            ModifyXml("/Root/InstallProduct/KbPacket/ResultCode", "0");
            ModifyXml("/Root/InstallProduct/KbPacket/ErrorCode", "0");
            ModifyXml("/Root/InstallProduct/KbPacket/ErrorMsg", "");

            // Результат попытки перезагрузки
            ModifyXml("/Root/InstallProduct/Reboot", "");
            // The reboot counter starts at "0" as text; any code that increments it has to parse
            // the string.
            ModifyXml("/Root/InstallProduct/Reboot/Count", "0");
            ModifyXml("/Root/InstallProduct/Reboot/Result", "NoResult");
            ModifyXml("/Root/InstallProduct/Reboot/ResultCode", "0");
            ModifyXml("/Root/InstallProduct/Reboot/ErrorCode", "0");
            ModifyXml("/Root/InstallProduct/Reboot/ErrorMsg", "");


        }

        /// <summary>
        /// Добавление блока ответа для команды UninstallProduct
        /// </summary>
        /// <param name="commands"></param>
        /// <param name="parameters"></param>
        public void AddUninstallProductCommand(Commands commands, Parameters parameters)
        {
            ModifyXml("/Root/UninstallProduct", "");
            ModifyXml("/Root/UninstallProduct/Result", "NoResult");
            ModifyXml("/Root/UninstallProduct/ResultCode", "0");
            ModifyXml("/Root/UninstallProduct/ErrorCode", "0");
            ModifyXml("/Root/UninstallProduct/ErrorMsg", "");
        }

        /// <summary>
        /// Добавление блока ответа для команды RunRocKeySetup
        /// </summary>
        /// <param name="commands"></param>
        /// <param name="parameters"></param>
        public void AddRunRocKeySetup(Commands commands, Parameters parameters)
        {
            // Both LoadConfig and Run are given a full set of result fields so readers find every
            // path even before the step runs.
            ModifyXml("/Root/RunRocKeySetup", "");
            ModifyXml("/Root/RunRocKeySetup/LoadConfig", "");
            ModifyXml("/Root/RunRocKeySetup/LoadConfig/Result", "NoResult");
            ModifyXml("/Root/RunRocKeySetup/LoadConfig/ResultCode", "0");
            ModifyXml("/Root/RunRocKeySetup/LoadConfig/ErrorCode", "0");
            ModifyXml("/Root/RunRocKeySetup/LoadConfig/ErrorMsg", "");
            ModifyXml("/Root/RunRocKeySetup/Run", "");
            ModifyXml("/Root/RunRocKeySetup/Run/Result", "NoResult");
            ModifyXml("/Root/RunRocKeySetup/Run/ResultCode", "0");
            ModifyXml("/Root/RunRocKeySetup/Run/ErrorCode", "0");
            ModifyXml("/Root/RunRocKeySetup/Run/ErrorMsg", "");
        }

        /// <summary>
        /// Обновляет информацию о вошедших в систему пользователях
        /// </summary>
        public void RefreshLoginedUsers()
        {
            // удаление тегов пользователей
            RemoveElement("/Root/System", "LoggedInUsers");

            // создание нового списка пользователей
            ModifyXml("/Root/System/LoggedInUsers", "");

            // пробуем получить список пользователей
            try
            {
                LogWrapper.WriteLine("Trying to get logined users");

                // A failure while reading users leaves an empty or partial LoggedInUsers element
                // in place and is only logged, so Init continues.
                var users = Tools.GetLoginedusers();
                foreach (var u in users)
                {
                    // Each user becomes a separate User element under LoggedInUsers, so duplicate
                    // names appear as duplicate elements.
                    AddElement("/Root/System/LoggedInUsers", "User", u);
                }
            }
            catch (Exception e)
            {
                LogWrapper.WriteLine("Error in getting logined users - " + e.Message);
            }
        }

        /// <summary>
        /// Удаляет элемент из XmlDocument
        /// </summary>
        /// <param name="rootPath"></param>
        /// <param name="element"></param>
        public void RemoveElement(string rootPath, string element)
        {
            // Only the first child with this name is removed; when the path or the child is
            // missing, the file is still saved unchanged.
            lock (_syncObject)
            {
                var rootNode = _xmlDoc.SelectSingleNode(rootPath);
                if (rootNode != null && rootNode[element] != null)
                    rootNode.RemoveChild(rootNode[element]);
                // Saving on every call keeps the file current but rewrites the whole document each
                // time.
                _xmlDoc.Save(_pathToFile);
            }
        }

        /// <summary>
        /// Добавляет элемент в _xmlDoc
        /// </summary>
        /// <param name="rootPath"></param>
        /// <param name="addElement"></param>
        /// <param name="value"></param>
        public void AddElement(string rootPath, string addElement, string value)
        {
            // When rootPath does not match, the element is created but never attached, and the
            // file is saved without it.
            lock (_syncObject)
            {
                LogWrapper.WriteLine("Report.xml: Adding element " + addElement + ". Value - " + value);
                var xmlNode = _xmlDoc.SelectSingleNode(rootPath);
                var xmlElement = _xmlDoc.CreateElement(addElement);
                xmlElement.InnerText = value;
                // AppendChild always adds a new element, so repeated calls produce duplicates;
                // ModifyXml is the call that updates in place.
                xmlNode?.AppendChild(xmlElement);
                _xmlDoc.Save(_pathToFile);
            }

        }

        /// <summary>
        /// Изменяет значение элемента или создает новый
        /// </summary>
        /// <param name="pathInXml"></param>
        /// <param name="newValue"></param>
        /// <param name="log"></param>
        public void ModifyXml(string pathInXml, string newValue, bool log = true)
        {
            // The lock is reentrant, so the nested AddElement call on the same thread does not
            // deadlock.
            lock (_syncObject)
            {
                var xmlElement = _xmlDoc.SelectSingleNode(pathInXml);
                // если значение не было найдено, создаем его
                if (xmlElement != null)
                {
                    // Passing log as false skips the log line but still saves the file.
                    if (log)
                    {
                        LogWrapper.WriteLine("Report.xml: Changing " + pathInXml + ". New value - " + newValue);
                    }
                    xmlElement.InnerText = newValue;
                    _xmlDoc.Save(_pathToFile);
                }
                else
                {
                    // Splits the path at the last slash; for "/Root/System/Version" the parent is
                    // "/Root/System" and the new element is "Version".
                    var index = pathInXml.LastIndexOf('/');
                    AddElement(pathInXml.Substring(0, index), pathInXml.Substring(index + 1), newValue);
                }
            }
        }

        /// <summary>
        ///     Возвращает элемент из xmlDoc
        /// </summary>
        /// <param name="pathInXml"></param>
        /// <returns></returns>
        public string GetElement(string pathInXml)
        {
            lock (_syncObject)
            {
                // Returns null when the path does not exist, and an empty string for an element
                // that exists with no text.
                return _xmlDoc.SelectSingleNode(pathInXml)?.InnerText;
            }

        }

        #endregion


    }
}

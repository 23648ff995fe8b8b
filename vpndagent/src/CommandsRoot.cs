/*
 * Plain holders for parsed commands XML, filled by Commands; each string field stays null when its
 * element is absent.
 */
using System;
using System.Collections.Generic;

namespace vpndagent
{
    public class CommandsRoot
    {
        public string Version;
        public string Watermark;
        public string Timestamp;
        public List<Command> Commands = new List<Command>();
    }

    public class Command
    {
        public string Number;
        public string Name;
        public string Id;
        public OnError OnError;
    }

    public class OnError
    {
        public string Action;
        public string NextCommand;
    }
}

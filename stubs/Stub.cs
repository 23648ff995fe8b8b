// Stand-in for the Windows programs that the deploy agent starts: the product setup
// (<productid>_<version>.exe), the .NET Framework setup (netfx_<release>.exe), wusa.exe,
// msiexec.exe, the rollout client (WindowsPaths.RocKeySetupName, in the product folder),
// the notifiers (rbt_notif.exe, rks_notif.exe), cmd.exe, and the setup.exe that the setup
// bootstrapper carries. One program, copied under each name; it acts by its own file name.
// Each call is recorded in $STUB_DIR/calls.log (default: the stub's folder). The exit code is
// the first line of $STUB_DIR/<name>.exit (0 without it); a line is used up per call while more
// than one is left. On 0 or 3010 the setups record what they installed in the registry, as
// Windows Installer does, msiexec /x removes it again, and the rollout client sets up the keys.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using vpndagent;

namespace Stubs
{
    internal static class Stub
    {
        private static string _dir;

        private static int Main(string[] args)
        {
            var self = Assembly.GetEntryAssembly().Location;
            var name = Path.GetFileNameWithoutExtension(self);
            _dir = Environment.GetEnvironmentVariable("STUB_DIR") ?? Path.GetDirectoryName(self);
            File.AppendAllText(Path.Combine(_dir, "calls.log"), name + " " + string.Join(" ", args) + Environment.NewLine);
            var code = NextExitCode(name);
            if (code != 0 && code != 3010)
                return code;

            if (name.Equals("msiexec", StringComparison.OrdinalIgnoreCase) && args.Length > 1 && args[0] == "/x")
                Uninstall(args[1]);
            else if (name.StartsWith("netfx_", StringComparison.OrdinalIgnoreCase))
                SetValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", int.Parse(name.Substring(6)));
            else if (Path.GetFileName(self).Equals(WindowsPaths.RocKeySetupName, StringComparison.OrdinalIgnoreCase))
                SetUpKeys(Path.GetFileName(Path.GetDirectoryName(self)));
            else if (name.Contains("_") && RegeditPaths.UpgradeCodes.ContainsKey(name.Substring(0, name.LastIndexOf('_'))))
                Install(self, name.Substring(0, name.LastIndexOf('_')), name.Substring(name.LastIndexOf('_') + 1));
            return code;
        }

        private static int NextExitCode(string name)
        {
            var file = Path.Combine(_dir, name + ".exit");
            if (!File.Exists(file))
                return 0;
            var lines = File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToList();
            if (lines.Count > 1)
                File.WriteAllLines(file, lines.Skip(1));
            return lines.Count > 0 ? int.Parse(lines[0].Trim()) : 0;
        }

        private static void SetValue(string key, string name, object value)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        // Windows Installer keeps a product code under the packed form of its upgrade code.
        private static string Pack(string guid)
        {
            var g = guid.Trim('{', '}').Replace("-", "").ToUpperInvariant();
            var packed = new string(g.Substring(0, 8).Reverse().ToArray()) + new string(g.Substring(8, 4).Reverse().ToArray()) +
                         new string(g.Substring(12, 4).Reverse().ToArray());
            for (var i = 16; i < 32; i += 2)
                packed += g.Substring(i + 1, 1) + g.Substring(i, 1);
            return packed;
        }

        private static void Install(string self, string productId, string version)
        {
            var productCode = Guid.NewGuid().ToString("B").ToUpperInvariant();
            var folder = Path.Combine(_dir, "products", productId);
            Directory.CreateDirectory(folder);
            File.Copy(self, Path.Combine(folder, WindowsPaths.RocKeySetupName), true);
            SetValue(@"SOFTWARE\Classes\Installer\UpgradeCodes\" + Pack(RegeditPaths.UpgradeCodes[productId]), Pack(productCode), "");
            SetValue(RegeditPaths.WindowsUninstallPath + productCode, "DisplayVersion", version);
            SetValue(RegeditPaths.WindowsUninstallPath + productCode, "InstallLocation", folder);
        }

        private static void Uninstall(string productCode)
        {
            Registry.LocalMachine.DeleteSubKeyTree(RegeditPaths.WindowsUninstallPath + productCode, false);
            using (var codes = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes", true))
            {
                foreach (var upgrade in codes?.GetSubKeyNames() ?? new string[0])
                    using (var key = codes.OpenSubKey(upgrade, true))
                        key.DeleteValue(Pack(productCode), false);
            }
        }

        private static void SetUpKeys(string productId)
        {
            var folder = string.Format(WindowsPaths.SharedCfgPath, productId);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, WindowsPaths.SharedCfgName), "keys of " + productId);
        }
    }
}

/*
 * Registry subkey paths for the Windows uninstall list and the vendor setup keys, in native and
 * Wow6432Node forms, with {0} in the format paths for the product. UpgradeCodes maps the product
 * ids that AgentTools matches case-insensitively to upgrade-code GUIDs; "client" and "client_s"
 * share the same GUID.
 */
using System.Collections.Generic;

namespace vpndagent
{
    public static class RegeditPaths
    {
        public const string WindowsUninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        public const string InfotecsProductsUbPathx32 = @"SOFTWARE\Infotecs\Setup\Products\UnifiedBootstrapper";
        public const string InfotecsProductsUbPathx64 = @"SOFTWARE\Wow6432Node\Infotecs\Setup\Products\UnifiedBootstrapper";
        public const string InfotecsProductFormatPathx32 = @"SOFTWARE\Infotecs\Setup\Products\Infotecs-{0}";
        public const string InfotecsProductFormatPathx64 = @"SOFTWARE\Wow6432Node\Infotecs\Setup\Products\Infotecs-{0}";
        public const string InfotecsProductsUbPathRequestedPackagesKey = @"SetOfPackages";

        public static readonly Dictionary<string, string> UpgradeCodes = new Dictionary<string, string>
        {
            { "client",      "{06A19F6F-688C-44A6-B3D3-26F72DE50689}" },
            { "coordinator", "{2F7C1AA9-F7F5-42AF-809C-87188EBEA077}" },
            { "client_s",    "{06A19F6F-688C-44A6-B3D3-26F72DE50689}" }
        };
    }
}

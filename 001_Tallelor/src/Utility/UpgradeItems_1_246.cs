/*
 * Rewrites a packageType of pvx1Encrypted to the opvEncrypted enum name, passing packageinfo.json
 * and 1.247.0 to the base.
 */
using Tallelor.Installer;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Tallelor.Utility
{
    internal class UpgradeItems_1_246 : UpgradeMethod
    {
        public UpgradeItems_1_246() : base("packageinfo.json", "1.247.0") { }

        public override void UpgradeData(JsonNode document, Dictionary<string, object> context)
        {
            // A missing packageType key makes this throw, and any other type value is left
            // unchanged.
            var oldRuleName = document["packageType"].GetValue<string>();
            if (oldRuleName == "pvx1Encrypted")
                document["packageType"] = PackageType.opvEncrypted.ToString();
        }
    }
}

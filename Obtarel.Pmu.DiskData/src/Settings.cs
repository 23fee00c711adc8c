/*
 * Holds the list of local cards, which reloads automatically when the settings file changes.
 * LocalCards starts as an empty list.
 */
using Obtarel.Core;
using System.Collections.Generic;

namespace Obtarel.Pmu.DiskData
{
    public class Settings : SettingsHelper<Settings>
    {
        public override bool AutoReloadWhenFileChanges
        {
            get
            {
                return true;
            }
        }
        public List<LocalCardInfo> LocalCards { get; set; }

        public Settings()
        {
            LocalCards = new List<LocalCardInfo>();
        }
    }
}

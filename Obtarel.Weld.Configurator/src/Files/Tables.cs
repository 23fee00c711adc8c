/*
 * The device's pick tables, one entity table each, in the order of the editor's tabs: projects,
 * procedures and welders as code and name, electrodes (consumables) and gases as names. The ids
 * are the table numbers the device is written with.
 */
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Files
{
    public class Tables
    {
        public IEntityTable[] AllTables { get; private set; }

        public Tables()
        {
            AllTables = new IEntityTable[]
            {
                new NamedCodedEntityTable { Id = 0, Name = "Projects" },
                new NamedCodedEntityTable { Id = 1, Name = "Procedures" },
                new NamedCodedEntityTable { Id = 2, Name = "Welders" },
                new NamedEntityTable { Id = 3, Name = "Electrodes" },
                new NamedEntityTable { Id = 4, Name = "Gases" },
            };
        }
    }
}

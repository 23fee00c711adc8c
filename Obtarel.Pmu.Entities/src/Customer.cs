/*
 * A customer identified by a Key string, owning its contacts and campaigns and carrying the same
 * three PMU list strings as Contact.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    public class Customer : ISerializedPmuLists
    {
        public virtual long Id { get; protected set; }
        public virtual string Key { get; set; }
        public virtual string FullName { get; set; }
        public virtual IList<Contact> Contacts { get; set; }
        public virtual IList<Campaign> Campaigns { get; set; }
        public virtual string PmusView { get; set; }
        public virtual string PmusAdmin { get; set; }
        public virtual string PmusEvents { get; set; }
    }
}

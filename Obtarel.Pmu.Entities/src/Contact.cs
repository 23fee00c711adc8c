/*
 * A contact person under a customer: identity, login, mail and phone details, admin flag, three
 * PMU list strings and an optional earliest export time.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public class Contact : ISerializedPmuLists
    {
        public virtual long    Id               { get; protected set; }
        public virtual string  Name             { get; set; }
        public virtual string  DbUsername       { get; set; }
        public virtual string  Address          { get; set; }
        public virtual string  ContactMail      { get; set; }
        public virtual string  ContactPhone     { get; set; }
        public virtual string  NotificationMail { get; set; }
        public virtual string  NotificationPhone { get; set; }
        public virtual bool    IsAdmin          { get; set; }
        public virtual string  PmusView         { get; set; }
        public virtual string  PmusAdmin        { get; set; }
        public virtual string  PmusEvents       { get; set; }
        public virtual DateTime? EarliestTimeForExport { get; set; }

        public virtual Customer ParentCustomer { get; set; }

		/// <summary>
		/// A null name, login or notification phone prints as N/A; e.g. Name "Ann" with no login or
		/// phone gives ['Ann', login:'N/A', phone:'N/A'].
		/// </summary>
		public override string ToString()
		{
		    return "['{0}', login:'{1}', phone:'{2}']".FormatWith(Name ?? "N/A", DbUsername ?? "N/A", NotificationPhone ?? "N/A");
		}
    }
}

/*
 * Plain row classes that PersistenceManager maps by reflection. Update writes every public
 * property as a column of the same name, and Query fills properties from columns by name, so
 * renaming a property also renames the column it binds to. Enums are read back from integer
 * columns.
 */
using System;

namespace Torritix.Services.PHome.Objects.Persistable
{
    // Each class is one table of the same name; its properties are the columns.

    public enum UserType
    {
        /// <summary>
        /// PRIMARY is 0 and SECONDARY is 1; stored rows keep these integers, so reordering the
        /// members would change what existing rows mean.
        /// </summary>
        PRIMARY,
        SECONDARY
    }

    public class ContactInformation
    {
        /// <summary>
        /// GroupId together with UserType is what GetDefaultContact filters on.
        /// </summary>
        public long GroupId { get; set; }
        public UserType UserType { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public string PhoneNumber { get; set; }
        public string AlternatePhoneNumber { get; set; }
        public string PreferredContactMethod { get; set; }
        public string PreferredContactTimeFrame { get; set; }
        public string PreferredContactTimeZone { get; set; }
    }

    public class ShippingAddressDetails
    {
        public long GroupId { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
    }

    // one row per device of a group
    public class GroupInformation
    {
        public long GroupId { get; set; }
        public string ServiceTag { get; set; }
    }

    public class AlertHistory
    {
        /// <summary>
        /// Read back with GetDateTime rather than Convert.ChangeType.
        /// </summary>
        public DateTime FireTime { get; set; }
    }

    public class CloudUITabs
    {
        public string TabName { get; set; }
        public string TabDisplayName { get; set; }
        public string TabUrl { get; set; }
        /// <summary>
        /// The stored integer arrives as a long and is narrowed to int by Convert.ChangeType.
        /// </summary>
        public int TabOrder { get; set; }
    }
}

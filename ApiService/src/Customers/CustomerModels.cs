/*
 * Holds per-customer authentication and branding settings and answers lookups over them. Each
 * Customers lookup keeps only enabled entries, matches one key field with case-sensitive string
 * equality, and returns a field of the first match in list order. A disabled or unknown customer
 * yields the type default, which is null for strings and false for FotaEnabledForCustomer.
 * Customers is split into two partial declarations here. CustomersConstants holds fixed audience
 * and project names beside the list.
 */
using System.Collections.Generic;
using System.Linq;
namespace ApiService.Customers
{
    /// <summary>
    /// Fields without a getter are mutable static fields and can be reassigned at run time; Galrelia
    /// and Jalnetro are read-only properties.
    /// </summary>
    public class CustomersConstants
    {
        public static string GalreliaAudience = "galreliaiotadmin";
        public static string JalnetroAudience = "clivetfirebaseauth";
        public static string Galrelia { get => "galrelia"; }
        public static string Jalnetro { get => "jalnetro"; }
        public static string ProjectGalreliaZALRAVEL = "ZALRAVEL0000SE";
        public static string ProjectGalreliaTORREVAN19 = "TORREVAN190000SE";
    }
    public partial class Customers : List<Customer> 
    {
        /// <summary>
        /// Lists the auth schemes of enabled customers in list order. Duplicates are kept, and an
        /// empty or fully disabled list gives an empty array.
        /// </summary>
        public string[] AuthSchemes { get => this.Where(c=>c.Enabled).Select(c => c.AuthScheme).ToArray(); }
    }

    /// <summary>
    /// Printing a Customer shows its AuthScheme, which the lookups below also use as the customer
    /// name.
    /// </summary>
    public class Customer
    {

        public virtual bool Enabled { get; set; }
        public virtual string AuthScheme { get; set; }
        public virtual string Authority { get; set; }
        public virtual string Audience { get; set; }
        public virtual string FireKey { get; set; }
        public string FCMNotificationTitle { get; set; }
        public string VolatileGoogleServiceAccountJsonKey { get; set; }
        public string VolatileGoogleSkillKey { get; set; }
        public bool FotaEnabled { get; set; }
        public string OAuthHost { get; set; }
        public string Favicon { get; set; }
        public string Website { get; set; }
        public string Company { get; set; }
        public override string ToString() => AuthScheme;
    }

    public partial class Customers
    {
        /// <summary>
        /// If two enabled customers share an Audience, only the first in list order answers; the
        /// later one is never reached.
        /// </summary>
        public string FireKeyByAudience(string audience)
            => this.Where(c => c.Enabled && c.Audience == audience).Select(c => c.FireKey).FirstOrDefault();
        public string AudienceByCustomerName(string customerName)
        => this.Where(c => c.Enabled && c.AuthScheme == customerName).Select(c => c.Audience).FirstOrDefault();
        public string FCMTitleByAudience(string audience)
            => this.Where(c => c.Enabled && c.Audience == audience).Select(c => c.FCMNotificationTitle).FirstOrDefault();
        public string CustomerByAudience(string audience)
            => this.Where(c => c.Enabled && c.Audience == audience).Select(c => c.AuthScheme).FirstOrDefault();
        public string SkillKeyByCustomer(string customer)
            => this.Where(c => c.Enabled && c.AuthScheme == customer).Select(c => c.VolatileGoogleSkillKey).FirstOrDefault();
        /// <summary>
        /// FirstOrDefault on a bool returns false both when FOTA is off and when no enabled
        /// customer matches, so callers cannot tell the two cases apart.
        /// </summary>
        public bool FotaEnabledForCustomer(string customer)
            => this.Where(c => c.Enabled && c.AuthScheme == customer).Select(c => c.FotaEnabled).FirstOrDefault();
        /// <summary>
        /// The three host lookups match on OAuthHost. A null host matches enabled customers whose
        /// OAuthHost is also null.
        /// </summary>
        public string FaviconByHost(string host)
            => this.Where(c => c.Enabled && c.OAuthHost == host).Select(c => c.Favicon).FirstOrDefault();
        public string WebsiteByHost(string host)
            => this.Where(c => c.Enabled && c.OAuthHost == host).Select(c => c.Website).FirstOrDefault();
        public string CompanyByHost(string host)
            => this.Where(c => c.Enabled && c.OAuthHost == host).Select(c => c.Company).FirstOrDefault();
    }
}

/*
 * Maps organisations and their groups to the Org and OrgGroup tables, which share key, identifier,
 * name and redirect host columns; each organisation links to at most one group.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WebMapProxy.DBLayer
{
  public abstract class BaseEntity
  {
    [Key]
    public int ID { get; set; }
    public System.Guid UID { get; set; }
    public string Name { get; set; }

    public string RedirectHost { get; set; }
  }

  [Table("Org")]
  public class DBOrg : BaseEntity
  {
    public OrgInheritance Inheritance { get; set; }

    /// <summary>
    /// Foreign key for OrgGroup; null means the organisation has no group.
    /// </summary>
    public int? IDG { get; set; }
    [ForeignKey("IDG")]
    public DBOrgGroup OrgGroup { get; set; }
  }

  [Table("OrgGroup")]
  public class DBOrgGroup : BaseEntity
  {
    [InverseProperty("OrgGroup")]
    public List<DBOrg> Orgs { get; set; }
  }
}

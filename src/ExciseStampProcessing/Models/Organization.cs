/*
 * Entity for an organization, with Id marked as its primary key by the Key data annotation.
 */
namespace ExciseStampProcessing.Models {
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    public class Organization {
        [Key]
        public int Id { get; set; }
        public string SyrveUid { get; set; }
        public string Name { get; set; }
        public string Crmid { get; set; }
    }
}

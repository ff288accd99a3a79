/*
 * Entity for DOCUMENTS_NAMES table rows, keyed by NODE_ID, holding a NAME.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("DOCUMENTS_NAMES")]
public class DOCUMENTS_NAME
{
    [Key]
    public int NODE_ID { get; set; }
    public string NAME { get; set; }
}

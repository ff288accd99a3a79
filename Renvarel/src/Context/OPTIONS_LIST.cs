/*
 * Entity for OPTIONS_LISTS, keyed by a string ID, with group, name and note.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("OPTIONS_LISTS")]
public class OPTIONS_LIST
{
    [Key]
    public string ID { get; set; }   

    public string L_GROUP { get; set; } 
    public string NAME { get; set; } 
    public string NOTE { get; set; } 
}

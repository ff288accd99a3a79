/*
 * Entity for the COUNTRIES table holding an integer country id and a name.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("COUNTRIES")]
public class COUNTRY
{
    [Key]
    public int COUNTRY_ID { get; set; }  
    public string NAME { get; set; }

}

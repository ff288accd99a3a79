/*
 * Entity for the CITIES table: integer city id and name.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("CITIES")]
public class CITY
{
    [Key]
    public int CITY_ID { get; set; }  
    public string NAME { get; set; }
}

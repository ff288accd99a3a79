/*
 * Entity for the AGENTS_REFS table; each agent row has an integer key, a name, an INN value and an
 * optional parent company id.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("AGENTS_REFS")]
public class AGENTS_REF
{
    [Key]
    public int AGENT_ID { get; set; }   
    public Nullable<int> PARENT_COMPANY_ID { get; set; }   
    public string NAME { get; set; } 
    public string INN { get; set; } 
}

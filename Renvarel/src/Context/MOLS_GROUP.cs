/*
 * Entity for PROJECTS_MOLS_NODES: named nodes of a per-project tree linked by PARENT_ID, storing a
 * name path, level and child flag.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("PROJECTS_MOLS_NODES")]
public class MOLS_GROUP
{
    [Key]
    public int MOL_NODE_ID { get; set; }   
    public int PROJECT_ID { get; set; }   
    public string NAME { get; set; } 
    public string NAME_PATH { get; set; } 
    public Nullable<int> PARENT_ID { get; set; }   
    public Nullable<bool> HAS_CHILDS { get; set; } 
    public Nullable<int> LEVEL_ID { get; set; } 

}

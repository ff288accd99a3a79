using Renvarel.Common;
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Renvarel.Context;

/// <summary>
/// Option row of APP_REGISTRY stored as a tree node, exposing unmapped properties that read and
/// write the uppercase column properties and keep VAL_TYPE in step with the value set.
/// </summary>
[Table("APP_REGISTRY")]
public class AppOption : TreeNode
{
    [NotMapped]
    public string Parents { get; set; }
    [NotMapped]
    public string OptionId
    {
        get { return REGISTRY_ID;  }
        set { REGISTRY_ID = value; }
    }


    [NotMapped]
    public string Name
    {
        get { return NAME; }
        set { NAME = value; }
    }

    [NotMapped]
    public string Note
    {
        get { return NOTE; }
        set { NOTE = value; }
    }



    [NotMapped]
    public string? ValString
    {
        get { return VAL_STRING; }
        // A null string leaves VAL_TYPE unchanged; any other value marks the option as a string.
        set { VAL_STRING = value; if (value != null) VAL_TYPE = DbOptionTypes.String; }
    }


    [NotMapped]
    public double? ValNumber
    {
        get { return VAL_NUMBER; }
        set
        {
            VAL_NUMBER = value;
            // The type is set to Number even when the value is null.
            VAL_TYPE = DbOptionTypes.Number;
        }
    }

    [NotMapped]
    public string? ValRoles
    {
        // Roles share the VAL_STRING column with ValString; this returns them only when VAL_TYPE
        // is Roles, while ValString returns the column whatever the type.
        get { return VAL_TYPE == DbOptionTypes.Roles ? VAL_STRING : null; }
        set
        {
            VAL_STRING = value;
            if (value != null)
                VAL_TYPE = DbOptionTypes.Roles;
        }
    }

    /// <summary>
    /// The node id from TreeNode is mapped to the ID column and used as the key.
    /// </summary>
    [Key, Column("ID")]
    public override int NODE_ID { get; set; }
    public string REGISTRY_ID { get; set; }
    public bool? IS_SHARED { get; set; }


    public string? VAL_STRING { get; set; }
    public double? VAL_NUMBER { get; set; }
    public DateTime? VAL_DATE { get; set; }
    public string VAL_TYPE { get; set; }
    public string VAL_PARAM { get; set; }

    public string? NOTE { get; set; }


    public int? ADD_MOL_ID { get; set; }
    public DateTime? ADD_DATE { get; set; }
    public int? UPDATE_MOL_ID { get; set; }
    public DateTime? UPDATE_DATE { get; set; }
}

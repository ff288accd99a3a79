/*
 * Audit and deletion columns for inheritance into entity tables, plus a Timestamp view that
 * bundles the add and update dates and MOLs.
 */
using Renvarel.Common;
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Dynamic;
using System.Text.Json;
using System.Transactions;

namespace Renvarel.Context;


public class BaseCollection : IBaseCollection
{
    // Атрибуты динамички собираемых запросов и виды метода TPH - включение атрибутов из базового класса в таблицы наследников.
    public string? NOTE { get; set; }
    public DateTime ADD_DATE { get; set; }
    public int? ADD_MOL_ID { get; set; }
    public DateTime? UPDATE_DATE { get; set; }
    public int? UPDATE_MOL_ID { get; set; }
    public bool IS_DELETED { get; set; }



    /// <summary>
    /// ADD_MOL_ID and UPDATE_MOL_ID are the foreign keys for the two MOL navigations.
    /// </summary>
    [ForeignKey("ADD_MOL_ID")]
    public MOL ADD_MOL { get; set; }
    [ForeignKey("UPDATE_MOL_ID")]
    public MOL? UPDATE_MOL { get; set; }

    /// <summary>
    /// Each read builds a new Timestamp from the current fields; changing it does not change this
    /// object.
    /// </summary>
    public Timestamp TIMESTAMP
    {
        get
        {
            return new Timestamp { ADD_DATE = ADD_DATE, ADD_MOL = ADD_MOL, UPDATE_DATE = UPDATE_DATE, UPDATE_MOL = UPDATE_MOL };
        }
    }
}

/// <summary>
/// Plain holder for the four audit values, with ADD_DATE nullable here though non-nullable on
/// BaseCollection.
/// </summary>
public class Timestamp
{
    public DateTime? ADD_DATE { get; set; }
    public MOL ADD_MOL { get; set; }
    public MOL UPDATE_MOL { get; set; }
    public DateTime? UPDATE_DATE { get; set; }
}

/*
 * Declares shapes shared by entity classes: an enum of folder statuses, audit interfaces for
 * creation stamps and for full add, update, note and soft-delete fields, and string constants that
 * name option value types.
 */
using System;

namespace Renvarel.Context
{
    public enum ObjsFoldersStatuses { System, Opened, Closed }

    public interface ITimestamp
    {
        DateTime? ADD_DATE { get; set; }
        int? ADD_MOL_ID { get; set; }
    }

    public interface IBaseCollection
    {
        string NOTE { get; set; }

        DateTime ADD_DATE { get; set; }
        int? ADD_MOL_ID { get; set; }

        DateTime? UPDATE_DATE { get; set; }
        int? UPDATE_MOL_ID { get; set; }

        bool IS_DELETED { get; set; }
    }

    public static class DbOptionTypes
    {
        public const string String = "string";
        public const string Number = "number";
        public const string Date = "date";
        public const string Roles = "roles";
    }
}

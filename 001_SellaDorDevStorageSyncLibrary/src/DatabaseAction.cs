/*
 * Holds one planned schema change for a table: whether to create, alter or drop it, plus the
 * columns to add, change or drop, each list in the order its entries were recorded.
 */
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;

namespace SellaDor.DevStorageSyncLibrary
{
    public class DatabaseColumn
    {
        public string Name { get; set; }
        public DataType DataType { get; set; }
    }

    public enum DatabaseActionType
    { 
        Create,
        Alter,
        Drop
    }

    public class DatabaseAction
    {
        /// <summary>
        /// Each list only grows through the three methods below and is read back through the
        /// matching IEnumerable properties.
        /// </summary>
        private List<DatabaseColumn> addColumns;
        private List<DatabaseColumn> alterColumns;
        private List<DatabaseColumn> dropColumns;
       
        public DatabaseAction()
        {
            addColumns = new List<DatabaseColumn>();
            alterColumns = new List<DatabaseColumn>();
            dropColumns = new List<DatabaseColumn>();
        }

        public void AddColumn(string name, DataType type)
        {
            addColumns.Add(new DatabaseColumn() { Name = name, DataType = type });
        }

        public void AlterColumn(string name, DataType type)
        {
            alterColumns.Add(new DatabaseColumn() { Name = name, DataType = type });
        }

        public void DropColumn(string name)
        {
            // Drop entries carry only the name, so their DataType stays null.
            dropColumns.Add(new DatabaseColumn() { Name = name });
        }

        /// <summary>
        /// Null means no difference has been found yet; Synchroniser keeps an action only once this
        /// has been set.
        /// </summary>
        public DatabaseActionType? Type { get; set; }
        public string Table { get; set; }

        public IEnumerable<DatabaseColumn> AddColumns
        {
            get { return addColumns; }
        }
        public IEnumerable<DatabaseColumn> AlterColumns
        {
            get { return alterColumns; }
        }
        public IEnumerable<DatabaseColumn> DropColumns
        {
            get { return dropColumns; }
        }
    }

    
}

/*
 * Compares the entity types found by reflection in the given assemblies with the tables of a SQL
 * Server database, working through SMO, and brings the schema in line. The constructor does all
 * the planning: it finds or prepares the database, collects entity sets from DataServiceContext
 * subclasses, then derives actions for the tables that differ. The server's schema changes only in
 * Execute, which replays those actions in order. Each entity set maps to a table named after its
 * context property, and each property with a mapped CLR type maps to a column of the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Services.Client;
using System.Reflection;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace SellaDor.DevStorageSyncLibrary
{
    public class Synchroniser
    {
        private Server server;
        private Database db;
        /// <summary>
        /// True when the named database was not found; Execute then creates it before any table
        /// work.
        /// </summary>
        private bool createDb;

        /// <summary>
        /// The entity sets must be read before the plan is built, since the plan is derived from
        /// them. When databaseName is null, the name comes from the first assembly file, so
        /// "lib/Orders.dll" gives "Orders".
        /// </summary>
        public Synchroniser(string[] assemblyFiles, string serverName, string databaseName)
        {
            server = new Server(serverName);
            if (databaseName == null)
            {
                databaseName = getDatabaseNameFromAssembly(assemblyFiles);
            }
            db = server.Databases[databaseName];
            // A missing database is built only in memory here, with a binary collation. Because it
            // has no tables yet, every entity set is planned as a Create.
            if (db == null)
            {
                db = new Database(server, databaseName);
                db.Collation = "Latin1_General_BIN";
                createDb = true;
            }
            else createDb = false;
            EntitySets = GetEntitySetsFromAssemblies(assemblyFiles);
            DatabaseActions = GetDatabaseActions(db, EntitySets);
        }

        /// <summary>
        /// Needs at least one file in the array, or indexing the first element throws.
        /// </summary>
        private string getDatabaseNameFromAssembly(string[] assemblyFiles)
        {
            return System.IO.Path.GetFileNameWithoutExtension( assemblyFiles[0] );
        }


        /// <summary>
        /// Returns a list of DataServiceEntitySet that represent all entity sets from the data layer.
        /// </summary>
        private IEnumerable<DataServiceEntitySet> GetEntitySetsFromAssemblies(string[] assemblyFiles)
        {
            List<DataServiceEntitySet> result = new List<DataServiceEntitySet>();
            foreach (string assemblyFile in assemblyFiles)
            {
                Assembly assembly = Assembly.LoadFrom(assemblyFile);

                Type[] assemblyTypes;
                try
                {
                    assemblyTypes = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    assemblyTypes = e.Types;
                }

                for (int i = 0; i < assemblyTypes.Length; i++)
                {
                    if (assemblyTypes[i] != null && assemblyTypes[i].IsSubclassOf(typeof(DataServiceContext)))
                    {
                        PropertyInfo[] properties = assemblyTypes[i].GetProperties();
                        for (int j = 0; j < properties.Length; j++)
                        {
                            Type nextPropertyType = properties[j].PropertyType;
                            // A property typed DataServiceQuery<T> has the non-generic
                            // DataServiceQuery as its base type, so this picks out those
                            // properties and takes T as the entity type.
                            if (nextPropertyType.BaseType == typeof(DataServiceQuery))
                            {
                                Type genericsArgument = nextPropertyType.GetGenericArguments()[0];
                                // Names are deduplicated across all contexts and assemblies: the
                                // first property seen with a given name wins, and later ones with
                                // that name are ignored whatever their entity type.
                                if (!result.Exists(x => x.Name == properties[j].Name)) result.Add(new DataServiceEntitySet() { Name = properties[j].Name, EntityType = genericsArgument });
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Plans one action for each entity set whose table is missing or differs, then one Drop
        /// for each existing table whose name matches no entity set. Drops are queued whatever flag
        /// is later passed to Execute.
        /// </summary>
        private IEnumerable<DatabaseAction> GetDatabaseActions(Database db, IEnumerable<DataServiceEntitySet> entitySets)
        {
            List<DatabaseAction> result = new List<DatabaseAction>();

            TableCollection tables = db.Tables;
            DatabaseAction action;

            foreach (DataServiceEntitySet entitySet in entitySets)
            {
                action = new DatabaseAction();
                action.Table = entitySet.Name;
                if (tables.Contains(entitySet.Name))
                {
                    // The action starts with Type null, and it is discarded below if the existing
                    // table already matches.
                    action = GetAlterTableActions(action, tables[entitySet.Name], entitySet.EntityType);
                }
                else
                {
                    action.Type = DatabaseActionType.Create;
                    action = AddColumnsToAction(action, entitySet.EntityType);
                }
                if (action.Type != null) result.Add(action);
            }
            foreach (Table table in tables)
            {

                DataServiceEntitySet containingEntity = entitySets.FirstOrDefault(e=> e.Name == table.Name);
                if (containingEntity == null)
                {
                    result.Add(new DatabaseAction() { Type = DatabaseActionType.Drop, Table = table.Name });
                }
            }
            return result;
        }

        /// <summary>
        /// Compares each mappable property with the column of the same name, recording a type
        /// change or an addition, then records a drop for every column with no property of that
        /// name. Any single difference switches the action to Alter.
        /// </summary>
        private DatabaseAction GetAlterTableActions(DatabaseAction action, Table table, Type entity)
        {
            ColumnCollection columns = table.Columns;
            PropertyInfo[] properties = entity.GetProperties();
            
            for(int i = 0; i < properties.Length; i++)
            {
                String name = properties[i].Name;
                DataType type = GetTableColumnType(properties[i].PropertyType);
                if (type == null) continue; // no column holds this type, such as decimal
                if (columns.Contains(properties[i].Name))
                {
                    Column column = columns[properties[i].Name];
                    // Types are compared by DataType.Name only; for example, an Int32 property
                    // against a bigint column records an alter to int.
                    if (column.DataType.Name != type.Name)
                    {
                        action.Type = DatabaseActionType.Alter;
                        action.AlterColumn(name, type);
                    }
                }
                else
                {
                    action.Type = DatabaseActionType.Alter;
                    action.AddColumn(name, type);
                }
            }

            // A column is kept whenever some property has its name, even one whose type is not
            // mapped, so a decimal Price property leaves an existing Price column untouched.
            foreach (Column column in columns)
            {
                bool noMatchingProperty = true;
                for (int i = 0; i < properties.Length; i++)
                {
                    if (column.Name == properties[i].Name)
                    {
                        noMatchingProperty = false;
                        break;
                    }
                }
                if (noMatchingProperty)
                {
                    action.Type = DatabaseActionType.Alter;
                    action.DropColumn(column.Name);
                }
            }

            return action;
        }

        private DatabaseAction AddColumnsToAction(DatabaseAction action, Type entity)
        {
            PropertyInfo[] properties = entity.GetProperties();
            for (int i = 0; i < properties.Length; i++)
            {
                String name = properties[i].Name;
                DataType type = GetTableColumnType(properties[i].PropertyType);
                if (type != null) action.AddColumn(name, type);
            }
            return action;
        }

        /// <summary>
        /// Matches on a substring of the full type name and the first test that hits wins, so
        /// Nullable&lt;int&gt;, whose full name embeds System.Int32, also maps to int. Unmatched
        /// types return null, and callers skip them.
        /// </summary>
        private DataType GetTableColumnType(Type propertyType)
        {
            DataType result = null;
            String type = propertyType.FullName; 
            if (type.IndexOf("System.String") > -1) result = DataType.NVarChar(1000);
            else if (type.IndexOf("System.Int32") > -1) result = DataType.Int;
            else if (type.IndexOf("System.Int64") > -1) result = DataType.BigInt;
            else if (type.IndexOf("System.Double") > -1) result = DataType.Float;
            else if (type.IndexOf("System.DateTime") > -1) result = DataType.DateTime;
            else if (type.IndexOf("System.Boolean") > -1) result = DataType.Bit;
            else if (type.IndexOf("System.Guid") > -1) result = DataType.UniqueIdentifier;
            else if (type.IndexOf("System.Byte[]") > -1) result = DataType.VarBinaryMax;
            return result;
        }

        public IEnumerable<DataServiceEntitySet> EntitySets { get; private set; }

        public IEnumerable<DatabaseAction> DatabaseActions { get; private set; }


        /// <summary>
        /// Applies the plan computed in the constructor, which is not recomputed here. With
        /// dropTablesAndColumns false, Drop actions and the column drops inside Alter actions are
        /// skipped, while creates, adds and type changes still run.
        /// </summary>
        public void Execute(bool dropTablesAndColumns)
        {
            if (createDb) db.Create();

            foreach (DatabaseAction action in DatabaseActions)
            {
                switch (action.Type)
                {
                    case DatabaseActionType.Create: CreateTable(action); break;
                    case DatabaseActionType.Alter: AlterTable(action, dropTablesAndColumns); break;
                    case DatabaseActionType.Drop: if (dropTablesAndColumns) DropTable(action); break;
                }
            }
        }

        private void CreateTable(DatabaseAction action)
        {
            Table table = new Table(db, action.Table);
            foreach (DatabaseColumn c in action.AddColumns)
            {
                AddColumn(table, c.Name, c.DataType);
            }
            table.Create();
        }

        /// <summary>
        /// Added columns sit only in the table's collection until the final table.Alter() sends
        /// them. Type changes and drops are issued per column before that call.
        /// </summary>
        private void AlterTable(DatabaseAction action, bool dropColumns)
        {
            Table table = db.Tables[action.Table];
            foreach (DatabaseColumn c in action.AddColumns)
            {
                AddColumn(table, c.Name, c.DataType);
            }
            foreach(DatabaseColumn c in action.AlterColumns)
            {
                table.Columns[c.Name].DataType = c.DataType;
                table.Columns[c.Name].Alter();
            }
            if (dropColumns)
            {
                foreach (DatabaseColumn c in action.DropColumns)
                {
                    table.Columns[c.Name].Drop();
                }
            }
            table.Alter();
        }

        private void DropTable(DatabaseAction action)
        {
            Table table = db.Tables[action.Table];
            table.Drop();
        }

        /// <summary>
        /// A column named PartitionKey or RowKey also joins a primary key. The first such column
        /// creates an index named PK_ plus the table name, and the second is added to it, giving a
        /// composite key in the order the columns arrive. If the table already has any index, the
        /// first one in its collection is extended instead.
        /// </summary>
        private void AddColumn(Table table, string name, DataType dataType)
        {
            table.Columns.Add(new Column(table, name, dataType));
            if (name == "PartitionKey" || name == "RowKey")
            {
                Index index;
                if (table.Indexes.Count > 0)
                {
                    index = table.Indexes[0];
                }
                else
                {
                    index = new Index(table, "PK_" + table.Name);
                    index.IndexKeyType = global::Microsoft.SqlServer.Management.Smo.IndexKeyType.DriPrimaryKey;
                    table.Indexes.Add(index);
                }
                index.IndexedColumns.Add(new IndexedColumn(index, name));
            }
        }

        
    }
}

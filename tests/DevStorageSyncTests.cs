/*
 * Exercises the schema synchroniser end to end against a MariaDB database that belongs to one
 * test. The helpers point SyncForm, whose grid lists planned actions, and Synchroniser, which
 * applies them, at that database and at the entity assemblies in the assemblies field. Most tests
 * sync once to build the schema, change it with raw SQL, then read either the form's planned rows
 * or the resulting columns from information_schema. Parallel test runs are disabled for the whole
 * assembly. The last tests reach the program's start-up argument and config parsing through
 * reflection.
 */
using System;
using System.Data.Services.Client;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DataLayer;
using DevStorageSync;
using Microsoft.WindowsAzure.StorageClient;
using SellaDor.DevStorageSyncLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class DevStorageSyncTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets a fresh database name, and
        /// Dispose drops that database afterwards.
        /// </summary>
        private readonly ScratchDatabase db = new ScratchDatabase();
        /// <summary>
        /// Not readonly because one test swaps in the test assembly itself; the change lives only
        /// as long as that test's instance.
        /// </summary>
        private string[] assemblies = { typeof(Customer).Assembly.Location };

        public void Dispose()
        {
            db.Dispose();
        }

        private SyncForm NewForm()
        {
            return new SyncForm(ScratchDatabase.Server, db.Name, assemblies);
        }

        /// <summary>
        /// Joins each row's first three cells with spaces, so a row with an empty third cell ends
        /// in a trailing space, e.g. "Drop Retired ".
        /// </summary>
        private static string[] Rows(SyncForm form)
        {
            DataGridView grid = (DataGridView)form.Controls["actionsList"];
            return grid.Rows.Cast<DataGridViewRow>()
                .Select(r => r.Cells[0].Value + " " + r.Cells[1].Value + " " + r.Cells[2].Value).ToArray();
        }

        private void SyncNow(bool dropTablesAndColumns)
        {
            // With false, tables and columns that no entity maps to are kept; with true they are
            // dropped, as SyncAltersColumnsAndDropsOnlyWhenAsked checks.
            new Synchroniser(assemblies, ScratchDatabase.Server, db.Name).Execute(dropTablesAndColumns);
        }

        private string[] Columns(string table)
        {
            // The table name is spliced into the SQL text while @db is bound by
            // ScratchDatabase.Column; a table that does not exist yields an empty array, not an
            // error.
            return db.Column("SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @db AND TABLE_NAME = '" + table + "' ORDER BY COLUMN_NAME").ToArray();
        }

        [Fact]
        public void NewDatabasePlansACreateRowPerEntitySet()
        {
            // The scratch database has not been created yet, so every entity set is planned as a
            // Create, listing its properties followed by PartitionKey, RowKey and Timestamp.
            using (SyncForm form = NewForm())
            {
                Assert.Equal("Synchronisation Summary", form.Text);
                Assert.Equal(new[]
                {
                    "Create Customers Add: Name, Age, Active, PartitionKey, RowKey, Timestamp.",
                    "Create Orders Add: CustomerId, Total, Quantity, Placed, Reference, PartitionKey, RowKey, Timestamp.",
                }, Rows(form));
            }
        }

        [Fact]
        public void ExistingDatabasePlansAltersAndDropsAndNothingForAnUnchangedTable()
        {
            // Builds the full schema first so the raw SQL below has tables to change.
            SyncNow(true);
            // Three deviations in one statement, each expected back as its own part of the Alter
            // row: the missing Reference is added, Quantity's changed type is altered, and the
            // extra Legacy is dropped.
            db.Execute("ALTER TABLE `" + db.Name + "`.Orders DROP COLUMN Reference, MODIFY COLUMN Quantity VARCHAR(10), ADD COLUMN Legacy INT");
            db.Execute("CREATE TABLE `" + db.Name + "`.Retired (Id INT)");

            using (SyncForm form = NewForm())
            {
                // Customers still matches its entity, so it gets no row at all.
                Assert.Equal(new[] { "Alter Orders Add: Reference. Alter: Quantity. Drop: Legacy.", "Drop Retired " }, Rows(form));
            }
        }

        [Fact]
        public void DoNotDropHidesDropsUntilUnticked()
        {
            SyncNow(true);
            db.Execute("ALTER TABLE `" + db.Name + "`.Customers ADD COLUMN Legacy INT");
            db.Execute("CREATE TABLE `" + db.Name + "`.Retired (Id INT)");

            using (SyncForm form = NewForm())
            {
                CheckBox doNotDrop = (CheckBox)form.Controls["DoNotDrop"];
                doNotDrop.Checked = true;
                // With drops hidden, Customers keeps an Alter row with empty details and the Drop
                // Retired row disappears.
                Assert.Equal(new[] { "Alter Customers " }, Rows(form));
                doNotDrop.Checked = false;
                Assert.Equal(new[] { "Alter Customers Drop: Legacy.", "Drop Retired " }, Rows(form));
            }
        }

        [Fact]
        public void SyncCreatesTablesWithTheirKeyAndThenPlansNothing()
        {
            SyncNow(true);

            // The database is created with a binary latin1 collation.
            Assert.Equal(new[] { "latin1_bin" }, db.Column("SELECT DEFAULT_COLLATION_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @db"));
            Assert.Equal(new[] { "CustomerId", "PartitionKey", "Placed", "Quantity", "Reference", "RowKey", "Timestamp", "Total" }, Columns("Orders"));
            // PartitionKey and RowKey together form the primary key of each table.
            Assert.Equal(new[] { "Customers:PartitionKey", "Customers:RowKey", "Orders:PartitionKey", "Orders:RowKey" },
                db.Column("SELECT CONCAT(TABLE_NAME, ':', COLUMN_NAME) FROM information_schema.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA = @db AND CONSTRAINT_NAME = 'PRIMARY' ORDER BY 1"));
            // A value with seven integer digits and three decimals must read back unchanged, so
            // the Total column keeps that precision.
            db.Execute("INSERT INTO `" + db.Name + "`.Orders (PartitionKey, RowKey, Total) VALUES ('p', 'r', 1234567.891)");
            Assert.Equal(new[] { "1234567.891" }, db.Column("SELECT Total FROM `" + db.Name + "`.Orders"));
            using (SyncForm form = NewForm())
            {
                // Straight after a sync the plan has nothing left to do.
                Assert.Empty(Rows(form));
            }
        }

        /// <summary>
        /// Entity declared in the test assembly to check which property types get a column.
        /// </summary>
        public class Picture : TableServiceBaseEntity
        {
            public byte[] Image { get; set; }
            public decimal Price { get; set; }
        }

        public class PictureContext : TableServiceContext
        {
            /// <summary>
            /// Gives Picture an entity set named Pictures; the test expects a table of that name.
            /// </summary>
            public PictureContext() : base("http://127.0.0.1", null) { }

            public DataServiceQuery<Picture> Pictures { get { return CreateQuery<Picture>("Pictures"); } }
        }

        [Fact]
        public void SyncGivesBinaryPropertiesAColumnAndSkipsTypesNoColumnHolds()
        {
            // Scan this test assembly instead of the data layer, so the plan comes from
            // PictureContext.
            assemblies = new[] { typeof(Picture).Assembly.Location };
            SyncNow(true);

            // Image gets a column but Price, a decimal, does not, and the empty plan afterwards
            // shows the skipped property is not planned again either.
            Assert.Equal(new[] { "Image", "PartitionKey", "RowKey", "Timestamp" }, Columns("Pictures"));
            using (SyncForm form = NewForm())
            {
                Assert.Empty(Rows(form));
            }
        }

        [Fact]
        public void SyncAltersColumnsAndDropsOnlyWhenAsked()
        {
            SyncNow(true);
            // Customers loses a mapped column and gains an extra one, Orders gets a wrong column
            // type, and Retired has no entity at all.
            db.Execute("ALTER TABLE `" + db.Name + "`.Customers DROP COLUMN Name, ADD COLUMN Legacy INT");
            db.Execute("ALTER TABLE `" + db.Name + "`.Orders MODIFY COLUMN Quantity VARCHAR(10)");
            db.Execute("CREATE TABLE `" + db.Name + "`.Retired (Id INT)");

            // Without drops, Name comes back and Quantity returns to bigint, but Legacy and the
            // Retired table survive.
            SyncNow(false);
            Assert.Equal(new[] { "Active", "Age", "Legacy", "Name", "PartitionKey", "RowKey", "Timestamp" }, Columns("Customers"));
            Assert.Equal(new[] { "bigint" }, db.Column("SELECT DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @db AND TABLE_NAME = 'Orders' AND COLUMN_NAME = 'Quantity'"));
            Assert.Equal(new[] { "Id" }, Columns("Retired"));

            // With drops the extras go; Columns on the dropped table returns nothing.
            SyncNow(true);
            Assert.Equal(new[] { "Active", "Age", "Name", "PartitionKey", "RowKey", "Timestamp" }, Columns("Customers"));
            Assert.Empty(Columns("Retired"));
        }

        [Fact]
        public void CancelClosesAndChangesNothing()
        {
            // Not in a using block because clicking Cancel is expected to dispose the form itself.
            SyncForm form = NewForm();
            form.Show();
            ((Button)form.Controls["Cancel"]).PerformClick();

            Assert.True(form.IsDisposed);
            // The schema was never created, so showing the form and cancelling wrote nothing to
            // the server.
            Assert.Empty(db.Column("SELECT SCHEMA_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @db"));
        }

        /// <summary>
        /// Runs the two start-up steps of DevStorageSync.Program by reflection and returns the
        /// message of the first exception, or null when both succeed.
        /// </summary>
        private static string StartError(params string[] args)
        {
            Type program = typeof(SyncForm).Assembly.GetType("DevStorageSync.Program");
            try
            {
                // ParseArgs takes the arguments plus three out parameters; Invoke writes their
                // values back into this array, which is how the third one reaches
                // GetServerFromConfig.
                object[] parameters = { args, null, null, null };
                program.GetMethod("ParseArgs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, parameters);
                program.GetMethod("GetServerFromConfig", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { parameters[2] });
                return null;
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps whatever the method throws in TargetInvocationException, so the
                // original message is in InnerException.
                return e.InnerException.Message;
            }
        }

        [Fact]
        public void BadStartsGiveTheirError()
        {
            // The config file expected beside the SyncForm assembly serves as the valid case.
            string config = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(SyncForm).Assembly.Location), "DevStorageSync.exe.config");
            string noInstance = System.IO.Path.GetTempFileName();
            // A well-formed config with no settings, used to reach the missing DefaultSQLInstance
            // error.
            System.IO.File.WriteAllText(noInstance, "<configuration><appSettings /></configuration>");

            // Each failing case leaves out or breaks exactly one input; the final call with all
            // three valid ones must raise nothing.
            Assert.Equal("/database argument not found in command line arguments.", StartError("/config:" + config, "a.dll"));
            Assert.Equal("/config argument not found in command line arguments.", StartError("/database:x", "a.dll"));
            Assert.Equal("No assemblies set in command line arguments.", StartError("/database:x", "/config:" + config));
            Assert.Equal("Could not load config file nowhere.config", StartError("/database:x", "/config:nowhere.config", "a.dll"));
            Assert.Equal("Could not find DefaultSQLInstance config value.", StartError("/database:x", "/config:" + noInstance, "a.dll"));
            Assert.Null(StartError("/database:x", "/config:" + config, "a.dll"));
        }
    }
}

/*
 * Loads the planned database actions from a Synchroniser once and lists them in a grid, one row
 * per action, showing its type, its table and a summary of column changes. The grid is rebuilt
 * whenever the drop checkbox changes. While the box is checked, Drop actions and dropped columns
 * are hidden, and Sync runs Execute without drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SellaDor.DevStorageSyncLibrary;

namespace DevStorageSync
{
	public partial class SyncForm : Form
	{
		private Synchroniser sync;
		/// <summary>
		/// Read once in the constructor and reused each time the grid is rebuilt.
		/// </summary>
		private IEnumerable<DatabaseAction> databaseActions;

		public SyncForm(string server, string database, string[] assemblies)
		{
			this.InitializeComponent();

			this.SummaryLabel.Text = "The following changes will be made to the database " + database + ":";

			sync = new Synchroniser(assemblies, server, database);
			databaseActions = sync.DatabaseActions;

			this.UpdateActionsList(false);
		}

		private void UpdateActionsList(bool doNotDrop)
		{
			// Clearing first stops rows from piling up each time the checkbox is toggled.
			this.actionsList.Rows.Clear();

			foreach (var action in this.databaseActions)
			{
				if (doNotDrop && action.Type == DatabaseActionType.Drop)
				{
					continue;
				}

				this.actionsList.Rows.Add(action.Type, action.Table, this.GetActionComments(action, doNotDrop));
			}
		}

		private string GetActionComments(DatabaseAction action, bool doNotDrop)
		{
			StringBuilder sb = new StringBuilder();

			this.AppendColumnComments(sb, "Add", action.AddColumns);
			this.AppendColumnComments(sb, "Alter", action.AlterColumns);

			if (!doNotDrop)
			{
				this.AppendColumnComments(sb, "Drop", action.DropColumns);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Appends nothing for an empty set. For example, Add columns A and B followed by Drop
		/// column C give "Add: A, B. Drop: C."
		/// </summary>
		private void AppendColumnComments(StringBuilder sb, string prefix, IEnumerable<DatabaseColumn> columns)
		{
			if (this.GetColumnCount(columns) > 0)
			{
				bool first = true;

				if (sb.Length > 0) sb.Append(" ");
				sb.Append(prefix + ": ");

				foreach (var column in columns)
				{
					if (first) first = false;
					else sb.Append(", ");

					sb.Append(column.Name);
				}

				sb.Append(".");
			}
		}

		private int GetColumnCount(IEnumerable<DatabaseColumn> columns)
		{
			int c = 0;
			foreach (var column in columns) c++;
			return c;
		}

		private void Sync_Click(object sender, EventArgs e)
		{
			// Execute gets the opposite of the checkbox, so passing true means drops are carried
			// out.
			this.sync.Execute(!DoNotDrop.Checked);
			MessageBox.Show("Synchronisation Successful.");
			this.Close();
		}

		private void DoNotDrop_CheckedChanged(object sender, EventArgs e)
		{
			this.UpdateActionsList(DoNotDrop.Checked);
		}

		private void Cancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}
	}
}

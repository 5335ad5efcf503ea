/*
 * Holds the server's layout and log as three typed tables inside one DataSet, each table building
 * its own row class so that rows come back with named, typed properties. The constructor adds the
 * tables under fixed names, and the table properties look them up by those same names and cast, so
 * renaming a table on one side only leaves its property returning null. Trains and points share
 * Address, Name and Image through a common row base, and each adds one state column that has a
 * default.
 */
using System;
using System.Data;

namespace Dorranor.Trains
{
	/// <summary>
	/// The server's state: its trains, points and log. The table properties find their tables by
	/// name, so a Copy() or a data set read back over WCF reaches its own tables.
	/// </summary>
	public class TrainsDataSet : DataSet
	{
		public TrainsDataSet()
		{
			this.DataSetName = "TrainsDataSet";
			this.Tables.Add(new TrainsDataTable());
			this.Tables.Add(new PointsDataTable());
			this.Tables.Add(new LogsDataTable());
		}

		public TrainsDataTable Trains
		{
			get { return (TrainsDataTable)this.Tables["Trains"]; }
		}

		public PointsDataTable Points
		{
			get { return (PointsDataTable)this.Tables["Points"]; }
		}

		public LogsDataTable Logs
		{
			get { return (LogsDataTable)this.Tables["Logs"]; }
		}

		public class TrainsDataTable : DataTable
		{
			public TrainsDataTable() : base("Trains")
			{
				this.Columns.Add("Address", typeof(int));
				this.Columns.Add("Name", typeof(string));
				this.Columns.Add("Image", typeof(string));
				// The default means a train added without a speed reads 0 rather than DBNull, so
				// the Speed getter's cast succeeds; Query shows an untouched train as "7 0".
				this.Columns.Add("Speed", typeof(int)).DefaultValue = 0;
			}

			public TrainsRow NewTrainsRow()
			{
				// The cast holds because NewRowFromBuilder below builds a TrainsRow for every row
				// this table creates.
				return (TrainsRow)this.NewRow();
			}

			// Select() and NewRow() hand out rows and row arrays of this type.
			protected override Type GetRowType()
			{
				return typeof(TrainsRow);
			}

			/// <summary>
			/// DataTable creates its rows through this method, which is what makes each row of this
			/// table a TrainsRow.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new TrainsRow(builder);
			}
		}

		public class PointsDataTable : DataTable
		{
			public PointsDataTable() : base("Points")
			{
				this.Columns.Add("Address", typeof(int));
				this.Columns.Add("Name", typeof(string));
				this.Columns.Add("Image", typeof(string));
				// As with Speed, the default lets a points row that was never switched read false,
				// shown as "1 False" by Query.
				this.Columns.Add("Direction", typeof(bool)).DefaultValue = false;
			}

			public PointsRow NewPointsRow()
			{
				return (PointsRow)this.NewRow();
			}

			protected override Type GetRowType()
			{
				return typeof(PointsRow);
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new PointsRow(builder);
			}
		}

		public class LogsDataTable : DataTable
		{
			public LogsDataTable() : base("Logs")
			{
				this.Columns.Add("EventTime", typeof(DateTime));
				this.Columns.Add("Source", typeof(string));
				this.Columns.Add("Data", typeof(string));
				this.Columns.Add("Info", typeof(string));
			}

			public LogsRow NewLogsRow()
			{
				return (LogsRow)this.NewRow();
			}

			protected override Type GetRowType()
			{
				return typeof(LogsRow);
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new LogsRow(builder);
			}
		}

		/// <summary>
		/// The columns that trains and points share.
		/// </summary>
		public abstract class LayoutRow : DataRow
		{
			protected LayoutRow(DataRowBuilder builder) : base(builder)
			{
			}

			public int Address
			{
				// The getters cast the raw value directly, so reading a column that still holds
				// DBNull throws InvalidCastException; only Speed and Direction have defaults to
				// prevent that.
				get { return (int)this["Address"]; }
				set { this["Address"] = value; }
			}

			public string Name
			{
				get { return (string)this["Name"]; }
				set { this["Name"] = value; }
			}

			public string Image
			{
				get { return (string)this["Image"]; }
				set { this["Image"] = value; }
			}
		}

		public class TrainsRow : LayoutRow
		{
			internal TrainsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public int Speed
			{
				get { return (int)this["Speed"]; }
				set { this["Speed"] = value; }
			}
		}

		public class PointsRow : LayoutRow
		{
			internal PointsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public bool Direction
			{
				get { return (bool)this["Direction"]; }
				set { this["Direction"] = value; }
			}
		}

		public class LogsRow : DataRow
		{
			internal LogsRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// No log column has a default, so each must be set before its getter is read.
			/// </summary>
			public DateTime EventTime
			{
				get { return (DateTime)this["EventTime"]; }
				set { this["EventTime"] = value; }
			}

			public string Source
			{
				get { return (string)this["Source"]; }
				set { this["Source"] = value; }
			}

			public string Data
			{
				get { return (string)this["Data"]; }
				set { this["Data"] = value; }
			}

			public string Info
			{
				get { return (string)this["Info"]; }
				set { this["Info"] = value; }
			}
		}
	}
}

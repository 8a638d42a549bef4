/*
 * Reads and writes rows of the CustomPollerEnums table, which map a custom poller's raw values to
 * text values. Unity fills SqlHelper and DatabaseFunctions through property injection, so an
 * instance has to be resolved from the container before any method runs. The two read methods
 * build their results by passing CreateCustomPollerEnum to CustomPollerEnums.FillCollection as the
 * per-row factory. The insert method adds one row per enum entry, and the update method first
 * deletes every row of the poller and then inserts the new set.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using ValteMex.NPM.Common.Models;
using ValteMex.NPM.BusinessLayer.DAL;
using Unity;

namespace ValteMex.NPM.BusinessLayer
{
	internal class CustomPollerEnumDAL : ValteMex.NPM.BusinessLayer.ICustomPollerEnumDAL
	{
        private ISqlHelper sqlHelper;

        /// <summary>
        /// Unity sets this when it resolves the class; an instance created with new keeps a null
        /// helper, and every query method would then throw.
        /// </summary>
        [Dependency]
        public ISqlHelper SqlHelper
        {
            get { return sqlHelper; }
            set { sqlHelper = value; }
        }

        private IDatabaseFunctions databaseFunctions;

        [Dependency]
        public IDatabaseFunctions DatabaseFunctions
        {
            get { return databaseFunctions; }
            set { databaseFunctions = value; }
        }

		#region ICustomPollerEnumDAL Members

		/// <summary>
		/// Returns every row of the table with no filter. NOLOCK lets the read see rows from
		/// uncommitted transactions.
		/// </summary>
		public CustomPollerEnums GetCustomPollerEnums()
		{
			string queryText = "SELECT * FROM CustomPollerEnums WITH(NOLOCK) ";
			return CustomPollerEnums.FillCollection<CustomPollerEnums>(CreateCustomPollerEnum, queryText, (SqlParameter[])null);
		}

		/// <summary>
		/// Needs an exact match on both the poller and the raw value, and returns the TextValue of
		/// the first matching row.
		/// </summary>
		public string GetCustomPollerEnumValue(Guid customPollerId, string rawValue)
		{
			string queryText = "SELECT TextValue FROM CustomPollerEnums WITH(NOLOCK) WHERE CustomPollerID=@poller AND RawValue=@rawValue";

			using (SqlCommand cmd = this.SqlHelper.GetTextCommand(queryText))
			{
				cmd.Parameters.AddWithValue("poller", customPollerId);
				cmd.Parameters.AddWithValue("rawValue", rawValue);

				return (string)this.SqlHelper.ExecuteScalar(cmd);
			}
		}

		public CustomPollerEnums GetCustomPollerEnums(Guid customPollerId)
		{
			string queryText = "SELECT * FROM CustomPollerEnums WITH(NOLOCK) WHERE CustomPollerID=@poller";
			var parameters = new SqlParameter[] { new SqlParameter("@poller", customPollerId) };
			return CustomPollerEnums.FillCollection<CustomPollerEnums>(CreateCustomPollerEnum, queryText, parameters);
		}

		/// <summary>
		/// Does nothing when PollerEnums is null. Each entry is inserted by its own command with no
		/// transaction, so if one insert throws, the rows already inserted stay.
		/// </summary>
		public void InsertCustomPollerEnum(CustomPoller poller)
		{
			if (poller.PollerEnums != null)
			{
				string insertText =
					@"INSERT INTO CustomPollerEnums([CustomPollerID], [RawValue], [TextValue])
									VALUES(@CustomPollerID, @RawValue, @TextValue)";

				foreach (CustomPollerEnum e in poller.PollerEnums)
				{
					using (SqlCommand cmdInsert = this.SqlHelper.GetTextCommand(insertText))
					{
						cmdInsert.Parameters.AddWithValue("CustomPollerID", poller.CustomPollerID);
						cmdInsert.Parameters.AddWithValue("RawValue", e.RawValue);
						cmdInsert.Parameters.AddWithValue("TextValue", e.TextValue);

						this.SqlHelper.ExecuteScalar(cmdInsert);
					}
				}
			}
		}

		/// <summary>
		/// Null PollerEnums leaves the stored rows untouched. An empty list deletes all rows of the
		/// poller and inserts none.
		/// </summary>
		public void UpdateCustomPollerEnum(CustomPoller poller)
		{
			if (poller.PollerEnums != null)
			{
				string insertText =
					@"INSERT INTO CustomPollerEnums([CustomPollerID], [RawValue], [TextValue])
									VALUES(@CustomPollerID, @RawValue, @TextValue)";

				string deleteText = @"DELETE FROM CustomPollerEnums WHERE CustomPollerID=@CustomPollerID";

				// The delete has to run before the inserts; otherwise raw values that are already
				// stored would be added a second time next to the new ones.
				using (SqlCommand cmdDelete = this.SqlHelper.GetTextCommand(deleteText))
				{
					cmdDelete.Parameters.AddWithValue("CustomPollerID", poller.CustomPollerID);
					this.SqlHelper.ExecuteNonQuery(cmdDelete);
				}

				foreach (CustomPollerEnum e in poller.PollerEnums)
				{
					using (SqlCommand cmdInsert = this.SqlHelper.GetTextCommand(insertText))
					{
						cmdInsert.Parameters.AddWithValue("CustomPollerID", poller.CustomPollerID);
						cmdInsert.Parameters.AddWithValue("RawValue", e.RawValue);
						cmdInsert.Parameters.AddWithValue("TextValue", e.TextValue);

						this.SqlHelper.ExecuteNonQuery(cmdInsert);
					}
				}
			}
		}

		#endregion

		private CustomPollerEnum CreateCustomPollerEnum(IDataReader reader)
		{
            CustomPollerEnum customPollerEnum = new CustomPollerEnum()
                {
                    PollerID = this.DatabaseFunctions.GetGuid(reader, "CustomPollerID"),
                    RawValue = this.DatabaseFunctions.GetString(reader, "RawValue"),
                    TextValue = this.DatabaseFunctions.GetString(reader, "TextValue")
                };
            
            // Builds a composite key from the poller and the raw value. For RawValue "2", the Id
            // is the poller's GUID text followed by ":2".
            customPollerEnum.Id = customPollerEnum.PollerID.ToString() + ":" + customPollerEnum.RawValue;
            return customPollerEnum;
		}
	}
}

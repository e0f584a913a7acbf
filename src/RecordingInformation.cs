/*
 * Collects the descriptions of recordings and turns them into a DataTable for the recording list.
 * GetDataTable makes one row per recording and takes its columns by reflection from the public
 * properties of the first recording's type.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;

namespace DRAVEVIO.PCM.DRCON
{
	/// <summary>
	/// A recording's description as the recording list shows it; each public property is a column.
	/// </summary>
	public interface IRecordingInformation
	{
	}

	public class RecordingInformationMedrec16 : IRecordingInformation
	{
		/// <summary>
		/// The int properties become int columns and the others string columns, since each column
		/// takes its property's type.
		/// </summary>
		public int RecordingIdentity { get; set; }
		public string RecordingNumber { get; set; }
		public string TrigDateTime { get; set; }
		public string TrigChannel { get; set; }
		public string TotalRecordingTime { get; set; }
		public string PreTriggeringTime { get; set; }
		public string PostTriggeringTime { get; set; }
		public string PreTriggeringTimeSetting { get; set; }
		public string PostTriggeringTimeSetting { get; set; }
		public int AIChannelsUsed { get; set; }
		public int BIChannelsUsed { get; set; }
		public int SystemFreq { get; set; }
		public int SamplingFrequency { get; set; }
		public string RecorderId { get; set; }
		public string IEDType { get; set; }
		public string ObjectName { get; set; }
		public string IEDName { get; set; }
		public string IEDNumber { get; set; }
		public string StationId { get; set; }
	}

	public class RecordingInformationCollection
	{
		private ArrayList recordings = new ArrayList();

		public void Clear()
		{
			recordings.Clear();
		}

		/// <summary>
		/// Any IRecordingInformation is accepted, but every recording should be of the first one's
		/// type, because GetDataTable reads each row through that type's properties.
		/// </summary>
		public void Add(IRecordingInformation recording)
		{
			recordings.Add(recording);
		}

		/// <summary>
		/// One row per recording and one column per property of the recordings' type; no columns
		/// when the collection is empty.
		/// </summary>
		public DataTable GetDataTable()
		{
			DataTable table = new DataTable("Recordings");
			if (recordings.Count == 0)
				return table;
			// Uses the runtime type of the first entry, not the interface, which declares no
			// properties.
			PropertyInfo[] properties = recordings[0].GetType().GetProperties();
			foreach (PropertyInfo property in properties)
				table.Columns.Add(property.Name, property.PropertyType);
			foreach (object recording in recordings)
			{
				object[] values = new object[properties.Length];
				for (int i = 0; i < properties.Length; ++i)
					values[i] = properties[i].GetValue(recording) ?? DBNull.Value;
				table.Rows.Add(values);
			}
			return table;
		}
	}
}

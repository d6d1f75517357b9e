/*
 * Writes the copy-paste temp file that JsonProfileReader reads. Calls must go Create, then
 * WriteProfileAction any number of times, then Close. Create writes the header in the fixed order
 * the reader expects and opens the actions array. Each WriteProfileAction appends one action and
 * counts it. Close ends the array and the object, disposes the streams, and deletes the file if no
 * action was written.
 */
using System;
using System.IO;

using Zalbevan;
using EvteFen;

using Newtonsoft.Json;

internal sealed class JsonProfileWriter : IDisposable
{
	#region Private Fields
	
	private StreamWriter _streamWriter;
	private JsonTextWriter _jsonWriter;
	private JsonSerializer _jsonSerializer;
	private int _numWritten;

	#endregion

	#region Public Methods

	public void Dispose()
	{
		this.Close();
	}

	public Boolean Create(ProfileActionCopyPasteOperation operation, String srcGroupName, ApplicationProfileInfo profileInfo)
	{
		try
		{
			var path = CopyPasteTempFile.GetPath();
			IoHelpers.DeleteFile(path);

			this._streamWriter = new StreamWriter(path);
			this._jsonWriter = new JsonTextWriter(this._streamWriter) { Formatting = Formatting.None };
			this._jsonSerializer = new JsonSerializer()
			{
				Formatting = Formatting.None,
				TypeNameHandling = TypeNameHandling.Auto
			};

			// write header
			this._jsonWriter.WriteStartObject();
			this._jsonWriter.WritePropertyName(CopyPasteTempFile.TimestampKey);
			// Written as fixed-format text, so the reader only checks that it is a string.
			this._jsonWriter.WriteValue(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			this._jsonWriter.WritePropertyName(CopyPasteTempFile.OperationKey);
			// Writes the enum name, which the reader turns back with TryParseOperationName.
			this._jsonWriter.WriteValue($"{operation}");
			this._jsonWriter.WritePropertyName(CopyPasteTempFile.GroupNameKey);
			// A null group name becomes an empty string, because the reader rejects a null value
			// and would treat the header as invalid.
			this._jsonWriter.WriteValue(srcGroupName ?? "");
			this._jsonWriter.WritePropertyName(CopyPasteTempFile.ProfileInfoKey);
			this._jsonSerializer.Serialize(this._jsonWriter, profileInfo);

			// write action pack start
			this._jsonWriter.WritePropertyName(CopyPasteTempFile.ProfileActionsKey);
			this._jsonWriter.WriteStartArray();

			this._numWritten = 0;

			return true;
		}
		catch (Exception e)
		{
			Tracer.Error(e, "ProfileActionCopyPasteDestination.Create Exception");
			this.Close();
		}

		return false;
	}

	public Boolean Close() 
	{
		try
		{
			if (this._jsonWriter != null)
			{
				this._jsonWriter.WriteEndArray();
				this._jsonWriter.WriteEndObject();
			}
		}
		finally
		{
			(this._jsonWriter as IDisposable)?.Dispose();
			this._jsonWriter = null;

			this._streamWriter?.Dispose();
			this._streamWriter = null;
		}

		// With zero actions the file is removed and Close returns false, so no empty paste source
		// is left behind.
		if (this._numWritten == 0)
		{
			Tracer.Warning("ProfileActionCopyPasteDestination: no items");
			IoHelpers.DeleteFile(CopyPasteTempFile.GetPath());
			return false;
		}

		this._jsonSerializer = null;
		return true;
	}

	public Boolean WriteProfileAction(ProfileActionData actionInfo)
	{
		// Needs a successful Create first, since it writes straight into the open array.
		this._jsonSerializer.Serialize(this._jsonWriter, actionInfo);
		this._numWritten++;
		return true;
	}

	#endregion
}

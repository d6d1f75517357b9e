/*
 * Reads back the copy-paste temp file produced by JsonProfileWriter. Open checks that the file
 * exists, then walks the header strictly in order: start object, timestamp, operation, group name,
 * profile info, and the opening of the actions array. Any mismatch closes the reader and returns
 * false. After a successful Open, each call to TryReadProfileAction deserializes one action object
 * until the array ends. Close, also reached through Dispose, releases the readers and clears
 * ProfileInfo.
 */
using System;
using System.IO;

using Zalbevan;
using EvteFen;

using Newtonsoft.Json;

internal sealed class JsonProfileReader : IDisposable
{
	#region Private Fields
	
	private StreamReader _streamReader;
	private JsonTextReader _jsonReader;
	private JsonSerializer _jsonSerializer;

	#endregion

	#region Public Properties

	public ProfileActionCopyPasteOperation Operation { get; private set; }

	public string GroupName { get; private set; }

	public ApplicationProfileInfo ProfileInfo { get; private set; }

	#endregion

	#region Public Methods

	public void Dispose()
	{
		this.Close();
	}

	public Boolean Open()
	{
		try
		{
			// Cleared first so that a failed Open never leaves profile info from an earlier read
			// in place.
			this.ProfileInfo = null;

			var path = CopyPasteTempFile.GetPath();
			if (IoHelpers.FileExists(path) == false)
			{
				Tracer.Error("ProfileActionCopyPaste: opening source for reading");
				return false;
			}

			// open+read
			this._streamReader = new StreamReader(path);
			this._jsonReader = new JsonTextReader(this._streamReader) { DateParseHandling = DateParseHandling.None }; // the timestamp is read as the text the writer wrote
			// TypeNameHandling.Auto matches the writer's setting, so type hints written for
			// derived types are used when reading.
			this._jsonSerializer = new JsonSerializer()
			{
				Formatting = Formatting.None,
				TypeNameHandling = TypeNameHandling.Auto
			};

			// read header
			if (this.TryReadStartObject() == false
				|| this.TryReadProperty(CopyPasteTempFile.TimestampKey) == false
				|| this.TryReadPropertyValue(JsonToken.String) == false
				|| this.TryReadProperty<String>(CopyPasteTempFile.OperationKey, out var operationName) == false
				|| CopyPasteTempFile.TryParseOperationName(operationName, out var operation) == false
				|| this.TryReadProperty<String>(CopyPasteTempFile.GroupNameKey, out var groupName) == false
				|| this.TryReadProperty<ApplicationProfileInfo>(CopyPasteTempFile.ProfileInfoKey, out var profileInfo) == false
				|| this.TryReadProperty(CopyPasteTempFile.ProfileActionsKey) == false
				|| this.TryReadStartArray() == false)
			{
				// Each helper reads just the next token, so header fields in any other order fail.
				// The timestamp is only checked to be a string and is then discarded.
				Tracer.Error("Invalid source for reading");
				this.Close();
				return false;
			}

			// set
			this.Operation = operation;
			this.GroupName = groupName;
			this.ProfileInfo = profileInfo;

			return true;
		}
		catch (Exception e)
		{
			Tracer.Error(e, "ProfileActionCopyPaste.Open Exception");
			this.Close();
		}

		return false;
	}

	public void Close()
	{
		(this._jsonReader as IDisposable)?.Dispose();
		this._jsonReader = null;

		this._streamReader?.Dispose();
		this._streamReader = null;

		this._jsonSerializer = null;
		this.ProfileInfo = null;
	}

	/// <summary>
	/// Returns false at end of input or on any token other than StartObject, such as the EndArray
	/// closing the list, and that is how callers know the actions are done.
	/// </summary>
	public Boolean TryReadProfileAction(out ProfileActionData actionInfo)
	{
		actionInfo = null;

		if (this._jsonReader.Read() == false)
		{
			return false;
		}

		if (this._jsonReader.TokenType != JsonToken.StartObject)
		{
			return false;
		}

		// Deserialize consumes the whole object, so the next Read lands on the following array
		// element.
		actionInfo = this._jsonSerializer.Deserialize<ProfileActionData>(this._jsonReader);
		return actionInfo != null;
	}

	#endregion

	#region Private Data Reading

	private Boolean TryReadStartObject()
	{
		if (this._jsonReader.Read())
		{
			return JsonToken.StartObject == this._jsonReader.TokenType;
		}

		return false;
	}

	private Boolean TryReadStartArray()
	{
		if (this._jsonReader.Read())
		{
			return JsonToken.StartArray == this._jsonReader.TokenType;
		}

		return false;
	}

	private Boolean TryReadProperty(String propertyName)
	{
		if (this._jsonReader.Read())
		{
			if (JsonToken.PropertyName == this._jsonReader.TokenType)
			{
				// Only a PropertyName token whose text matches under EqualsNoCase passes; any
				// other token type fails.
				return this._jsonReader.Value.ToString().EqualsNoCase(propertyName);
			}
		}
		return false;
	}

	private Boolean TryReadProperty<T>(String propertyName, out T value) where T : class
	{
		value = null;
		// Reads the property name, then advances onto its value before deserializing. A wrong name
		// or a JSON null value gives false.
		if (this.TryReadProperty(propertyName) && this._jsonReader.Read())
		{
			value = this._jsonSerializer.Deserialize<T>(this._jsonReader);
		}
		return value != null;
	}

	private Boolean TryReadPropertyValue(JsonToken propertyToken)
	{
		if (this._jsonReader.Read())
		{
			return propertyToken == this._jsonReader.TokenType;
		}
		return false;
	}

	#endregion
}

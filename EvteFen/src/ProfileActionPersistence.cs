/*
 * Streams a clipboard file of profile actions: one JSON object with timestamp, operation, group
 * name and profile info entries, followed by an actions array written one element at a time.
 * ProfileWriter.Create writes the header and leaves the array open, WriteProfileAction appends
 * each action, and Close finishes the array or deletes the file when nothing was written.
 * ProfileReader.Open checks the header entries in a fixed order and leaves the reader inside the
 * array, after which TryReadProfileAction is called until it returns false. Only the reader binds
 * embedded type names through the allow-list binder.
 */
using System;
using System.IO;
using Zalbevan;
using EvteFen;
using Newtonsoft.Json;

internal sealed class ProfileReader : IDisposable
{
    public ProfileActionCopyPasteOperation Operation { get; private set; }

    public String GroupName { get; private set; }

    public ApplicationProfileInfo ProfileInfo { get; private set; }

    public void Dispose() => this.Close();

    public Boolean Open()
    {
        try
        {
            // Cleared first so that a failed Open never exposes profile info left over from an
            // earlier read.
            this.ProfileInfo = null;
            var filePath = ProfileClipboardFile.GetPath();
            if (!IoHelpers.FileExists(filePath))
            {
                Tracer.Error(StringResources.GetString(60139));
                return false;
            }

            this.FileReader = new StreamReader(filePath);
            this.Reader = new JsonTextReader(this.FileReader);
            // TypeNameHandling.Objects makes each object carry a type name, and the binder limits
            // which types those names can create.
            this.Serializer = new JsonSerializer { Formatting = Formatting.Indented, TypeNameHandling = TypeNameHandling.Objects, SerializationBinder = AllowListSerializationBinder.Instance };

            // Read manifest and the start of the action array:
            if (!this.TryReadStartObject()                                                                                           // {
             || !this.TryReadProperty(StringResources.GetString(61403)) || !this.TryReadPropertyValue(JsonToken.String)             //      timestamp
             || !this.TryReadProperty<String>(StringResources.GetString(61205), out var operationName)                              //      operation
             || !ProfileClipboardFile.TryParseOperationName(operationName, out var operation)
             || !this.TryReadProperty<String>(StringResources.GetString(60100), out var groupName)                                 //      group name
             || !this.TryReadProperty<ApplicationProfileInfo>(StringResources.GetString(61391), out var info)                      //      profile info
             || !this.TryReadProperty(StringResources.GetString(61155))                                                            //      actions
             || !this.TryReadStartArray())                                                                                         //      [
            {
                // A missing or out-of-order entry, an unknown operation name, or a null
                // deserialized value fails the whole Open; the timestamp is only checked to be a
                // string and is then discarded.
                Tracer.Error(StringResources.GetString(61393));
                this.Close();
                return false;
            }

            // Assigned only after every header entry has been validated.
            this.Operation = operation;
            this.GroupName = groupName;
            this.ProfileInfo = info;
            return true;
        }
        catch (Exception ex)
        {
            // Failures to open the file or to deserialize, including rejections by the binder, are
            // reported as false.
            Tracer.Error(ex, StringResources.GetString(61124));
            this.Close();
            return false;
        }
    }

    /// <summary>
    /// Can run more than once because each field is checked for null and then cleared; Operation
    /// and GroupName keep their last values.
    /// </summary>
    public void Close()
    {
        ((IDisposable)this.Reader)?.Dispose();
        this.Reader = null;
        this.FileReader?.Dispose();
        this.FileReader = null;
        this.ProfileInfo = null;
        this.Serializer = null;
    }

    /// <summary>
    /// Requires a successful Open, since Reader is null otherwise. The EndArray token ends the
    /// loop, but so does an object that does not cast to ActionStateData, and the caller cannot
    /// tell these two cases apart.
    /// </summary>
    public Boolean TryReadProfileAction(out ActionStateData action)
    {
        action = null;
        if (!this.Reader.Read() || this.Reader.TokenType != JsonToken.StartObject)
        {
            // Missing start object token indicates end of the serialized array (and the end of the file).
            return false;
        }

        // Deserialize consumes the whole object and stops on its EndObject, so the next Read lands
        // on the next array element.
        action = this.Serializer.Deserialize(this.Reader) as ActionStateData;
        return action is { };
    }

    #region Read/write utilities

    private Boolean TryReadStartObject() => this.Reader.Read() && JsonToken.StartObject == this.Reader.TokenType;

    private Boolean TryReadStartArray() => this.Reader.Read() && JsonToken.StartArray == this.Reader.TokenType;

    /// <summary>
    /// Advances exactly one token and compares the property name without regard to case.
    /// </summary>
    private Boolean TryReadProperty(String name) =>
        this.Reader.Read()
        && JsonToken.PropertyName == this.Reader.TokenType
        && this.Reader.Value.ToString().EqualsNoCase(name);

    /// <summary>
    /// The class constraint allows the as cast; a JSON null or a value of the wrong type yields
    /// false.
    /// </summary>
    private Boolean TryReadProperty<T>(String name, out T value)
        where T : class
    {
        value = null;
        return this.TryReadProperty(name)
               && this.Reader.Read()
               && (value = this.Serializer.Deserialize(this.Reader) as T) is { };
    }

    /// <summary>
    /// Only the token type is checked; the value itself is not kept.
    /// </summary>
    private Boolean TryReadPropertyValue(JsonToken type) => this.Reader.Read() && type == this.Reader.TokenType;

    #endregion

    #region Internal state

    private StreamReader FileReader;

    private JsonTextReader Reader;

    private JsonSerializer Serializer;

    #endregion
}

internal sealed class ProfileWriter : IDisposable
{
    public void Dispose() => this.Close();

    public Boolean Create(ProfileActionCopyPasteOperation operation, String groupName, ApplicationProfileInfo profileInfo)
    {
        try
        {
            var filePath = ProfileClipboardFile.GetPath();

            // Any earlier clipboard file is removed first, so a failed Create leaves no stale file
            // behind.
            IoHelpers.DeleteFile(filePath);

            this.FileWriter = new StreamWriter(filePath);
            this.Writer = new JsonTextWriter(this.FileWriter) { Formatting = Formatting.Indented };
            // This serializer has no binder; it writes a type name on each object so that the
            // reader's binder can resolve them.
            this.Serializer = new JsonSerializer { Formatting = Formatting.Indented, TypeNameHandling = TypeNameHandling.Objects };

            this.Writer.WriteStartObject();                                                           // {
            this.Writer.WritePropertyName(StringResources.GetString(58286));                          //      timestamp
            // DateTime.Now gives local time, formatted with a resource format string.
            this.Writer.WriteValue(DateTime.Now.ToString(StringResources.GetString(60521)));
            this.Writer.WritePropertyName(StringResources.GetString(58092));                          //      operation
            this.Writer.WriteValue(operation.ToString());
            this.Writer.WritePropertyName(StringResources.GetString(60527));                          //      group name
            // A null group name is written as an empty string, because the reader's
            // TryReadProperty<String> treats null as a failure.
            this.Writer.WriteValue(groupName ?? "");
            this.Writer.WritePropertyName(StringResources.GetString(58076));                          //      profile info
            this.Serializer.Serialize(this.Writer, profileInfo);
            this.Writer.WritePropertyName(StringResources.GetString(58106));                          //      actions
            this.Writer.WriteStartArray();                                                            //      [
            this.SerializedCount = 0;                                                                 // Start new serialized array
            return true;
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, StringResources.GetString(57584));
            this.Close();
            return false;
        }
    }

    /// <summary>
    /// The array and object are closed only if Create got as far as opening the array. If no
    /// actions were written, including after a failed Create, the file is deleted and false is
    /// returned, so no reader sees an empty clipboard.
    /// </summary>
    public Boolean Close()
    {
        if (this.Writer is { } && this.Writer.WriteState == WriteState.Array)
        {
            this.Writer.WriteEndArray();                                                              // Close serialized array
            this.Writer.WriteEndObject();                                                             // }
        }

        ((IDisposable)this.Writer)?.Dispose();
        this.Writer = null;
        this.FileWriter?.Dispose();
        this.FileWriter = null;
        this.Serializer = null;
        if (this.SerializedCount == 0)
        {
            Tracer.Warning(StringResources.GetString(57401));
            // The file is deleted only after both writers are disposed, so the stream no longer
            // holds it open.
            IoHelpers.DeleteFile(ProfileClipboardFile.GetPath());
            return false;
        }

        return true;
    }

    /// <summary>
    /// Requires a successful Create. Each call appends one array element; errors from Serialize
    /// propagate to the caller.
    /// </summary>
    public Boolean WriteProfileAction(ActionStateData action)
    {
        this.Serializer.Serialize(this.Writer, action);
        this.SerializedCount += 1;
        return true;
    }

    /// <summary>
    /// Counts actions written since the last successful Create; Close deletes the file when the
    /// count is zero.
    /// </summary>
    private Int32 SerializedCount;

    private StreamWriter FileWriter;

    private JsonTextWriter Writer;

    private JsonSerializer Serializer;
}

/*
 * Wraps Json.NET and XmlSerializer to turn objects into JSON or XML and back, from strings,
 * streams or files. The JSON members call JsonConvert after a null check, and the stream overload
 * reads everything into a string and then reuses the string path. The XML readers build a fresh
 * XmlSerializer for typeof(T), while Serialize goes through a lock-guarded cache keyed by the
 * object's runtime type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

public static class JsonSerializerHelper
{
    public static string Serialize(object item, Newtonsoft.Json.Formatting formatting = Newtonsoft.Json.Formatting.None)
    {
        if (item == null)
        {
            // Null is rejected up front with ArgumentException, so a null item never becomes the
            // JSON text "null".
            throw new ArgumentException("The item argument cannot be null.");
        }
        return JsonConvert.SerializeObject(item, formatting);

    }
    public static T Deserialize<T>(string item)
    {
        if (item == null)
        {
            throw new ArgumentException("The item argument cannot be null.");
        }

        return JsonConvert.DeserializeObject<T>(item);
    }

    public static async Task<T> Deserialize<T>(Stream stream)
    {
        if (stream == null)
        {
            throw new ArgumentException("The stream argument cannot be null.");
        }

        string items;
        using (var reader = new StreamReader(stream))
        {
            // Disposing the StreamReader also closes the caller's stream, so that stream cannot be
            // read again after this call.
            items = await reader.ReadToEndAsync();
        }
        return Deserialize<T>(items);
    }
    public static bool IsJson(string item)
    {
        if (item == null)
        {
            throw new ArgumentException("The item argument cannot be null.");
        }

        // Any exception counts as false, and bare scalars such as 42 or true also parse, so they
        // return true.
        try
        {
            JToken.Parse(item);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public static class XMLSerializerHelper
{
    /// <summary>
    /// This cache is shared by all threads and keyed by assembly-qualified type name. Only
    /// GetXmlSerializerOverride reads or fills it, and it does so under a lock on this dictionary.
    /// </summary>
    static readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();
    public static T Deserialize<T>(string item)
    {
        if (item == null)
        {
            throw new ArgumentException("The item argument cannot be null.");
        }

        XmlSerializer serializer = new XmlSerializer(typeof(T));
        T result;

        using (TextReader reader = new StringReader(item))
        {
            result = (T)serializer.Deserialize(reader);
        }

        return result;
    }
    public static T Deserialize<T>(Stream stream)
    {
        if (stream == null)
        {
            throw new ArgumentException("The item argument cannot be null.");
        }

        XmlSerializer serializer = new XmlSerializer(typeof(T));
        return (T)serializer.Deserialize(stream);

    }

    public static T DeserializeFromXmlFile<T>(string FileName)
    {

        // The whole file is read into memory first, so its handle is released before deserializing
        // begins.
        byte[] requestXml = System.IO.File.ReadAllBytes(FileName);
        T result;
        // The file's own bytes go to the serializer, so its byte order mark or XML encoding
        // declaration decides how they are read.
        using (MemoryStream memStream = new MemoryStream(requestXml))
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            result = (T)serializer.Deserialize(memStream);
            memStream.Close();
        }
        return result;


    }
    public static void SerializeToXmlFile<T>(T obj, string fileName)
    {

        // FileMode.Create overwrites any existing file from the start rather than appending to it.
        using (System.IO.FileStream stream = new System.IO.FileStream(fileName, System.IO.FileMode.Create))
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            serializer.Serialize(stream, obj);
        }
    }

    public static T DeserializeFromXml<T>(string item)
    {
        if (item == null)
        {
            throw new ArgumentException("The item argument cannot be null.");
        }

        XmlSerializer serializer = new XmlSerializer(typeof(T));
        T result;

        using (TextReader reader = new StringReader(item))
        {
            result = (T)serializer.Deserialize(reader);
        }

        return result;
    }


    public static XmlDocument Serialize<T>(T type)
    {
        if (type == null)
        {
            return null;
        }
        // The runtime type is used, not T, so an object passed as a base type is written with its
        // own members and gets its own cached serializer.
        XmlSerializer serializer = GetXmlSerializerOverride(type.GetType());
        MemoryStream ms = new MemoryStream();
        serializer.Serialize(ms, type);
        ms.Seek(0, SeekOrigin.Begin);
        XmlDocument doc = new XmlDocument();
        doc.Load(ms);
        ms.Close();
        return doc;
    }

    static XmlSerializer GetXmlSerializerOverride(Type type)
    {
        if (type == null)
        {
            return null;
        }
        XmlSerializer serializer;
        var xmlTypeAttribute = GetXmlTypeAttribute(type);
        var key = type.AssemblyQualifiedName;
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        // Lookup and insert happen under one lock, so two threads cannot both add the same key and
        // make Add throw.
        lock (serializers)
        {

            if (serializers.ContainsKey(key))
            {
                serializer = serializers[key];
            }
            else
            {
                // The second argument is the default namespace, taken from the type's XmlType
                // attribute, or empty when the type has none.
                serializer = new XmlSerializer(type, xmlTypeAttribute);
                serializers.Add(key, serializer);
            }
        }
        return serializer;
    }


    static string GetXmlTypeAttribute(Type type)
    {
        object[] atts = type.GetCustomAttributes(typeof(System.Xml.Serialization.XmlTypeAttribute), true);
        string attval = string.Empty;
        foreach (object attr in atts)
        {
            // This is an exact type match, so a subclass of XmlTypeAttribute is skipped, and the
            // first exact match wins even though inherited attributes are included.
            if (typeof(XmlTypeAttribute).Equals(attr.GetType()))
            {
                attval = ((XmlTypeAttribute)attr).Namespace;
                break;
            }
        }
        return attval;
    }


}

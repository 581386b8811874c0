// Stand-in for the backend's data files (Bee.Serialization): one JSON object keyed by the short type names of the objects it holds.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bee.Serialization
{
    public class ObjectsToDisk
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        readonly Dictionary<string, object> m_Objects = new Dictionary<string, object>();

        public void Add(object value)
        {
            m_Objects[value.GetType().Name] = value;
        }

        public void Write(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(m_Objects, Options));
        }
    }

    public class ObjectsFromDisk
    {
        readonly JsonElement m_Root;
        readonly string m_Path;

        public ObjectsFromDisk(string path)
        {
            m_Path = path;
            m_Root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        }

        public T Get<T>()
        {
            if (!m_Root.TryGetProperty(typeof(T).Name, out var value))
                throw new KeyNotFoundException($"'{m_Path}' holds no {typeof(T).Name}");
            return value.Deserialize<T>(ObjectsToDisk.Options);
        }
    }
}

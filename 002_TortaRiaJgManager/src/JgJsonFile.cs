/*
 * Converts a JgDocumentModel to and from JSON text for standalone settings files, using the
 * data-contract names declared on the model. Serialize writes a normalized clone without blank
 * rows and leaves the caller's model unchanged. Deserialize normalizes what it reads. In both
 * directions the global scheme ends up first.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TortaRia.JgManager
{
    /// <summary>加工管理器独立设置文件。</summary>
    public static class JgJsonFile
    {
        public const string Extension = ".hsjg.json";
        public const string DialogFilter = "加工管理器设置 (*.hsjg.json)|*.hsjg.json|JSON 文件 (*.json)|*.json";

        public static string Serialize(JgDocumentModel model)
        {
            var serializer = new DataContractJsonSerializer(typeof(JgDocumentModel));
            using (var stream = new MemoryStream())
            {
                // WithoutBlankRows returns a clone, so Normalize here only reorders and repairs
                // the copy being written.
                serializer.WriteObject(stream, model.WithoutBlankRows().Normalize());
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static JgDocumentModel Deserialize(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(JgDocumentModel));
            // A leading U+FEFF is stripped, so the text handed to the serializer starts at the
            // first JSON character.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json.TrimStart('\uFEFF'))))
            {
                // A JSON null yields no object. It is reported as InvalidDataException with a
                // user-facing message instead of returning null.
                var model = serializer.ReadObject(stream) as JgDocumentModel
                    ?? throw new InvalidDataException("文件内容不是加工管理器设置。");
                return model.Normalize();
            }
        }

        public static void Save(string path, JgDocumentModel model)
        {
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(path, Serialize(model), new UTF8Encoding(false));
        }

        public static JgDocumentModel Load(string path)
        {
            return Deserialize(File.ReadAllText(path, Encoding.UTF8));
        }
    }
}

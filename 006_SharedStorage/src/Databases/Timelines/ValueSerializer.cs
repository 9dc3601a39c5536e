/*
 * Stores EntityValues and change DTO arrays as gzip-compressed UTF-8 JSON and reads them back.
 * Each direction runs the same pipeline, JSON text to bytes to gzip and back, with each stage
 * timed under a profiler task. Reading uses EntityValuesConverter and leaves date-like strings
 * unparsed; writing uses Json.NET defaults.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Finkit.ManicTime.Shared.Profiling;
using Newtonsoft.Json;
using Shared.Storage.Serialization.Dtos;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Timelines
{
    public static class ValueSerializer
    {
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            Converters = new JsonConverter[]
            {
                new EntityValuesConverter()
            }
        };

        public static byte[] Serialize(EntityValues values)
        {
            using (Profiler.Task("Serialize"))
            {
                // Empty values are stored as null, and Deserialize maps null back to
                // EntityValues.Empty, so the round trip holds.
                if (values.IsEmpty)
                    return null;

                string valuesText;

                using (Profiler.Task("JsonSerialize"))
                    valuesText = JsonConvert.SerializeObject(values);

                byte[] valuesBytes;

                using (Profiler.Task("GetBytes"))
                    valuesBytes = Encoding.UTF8.GetBytes(valuesText);

                using (Profiler.Task("Zip"))
                    return Zip(valuesBytes);
            }
        }

        public static EntityValues Deserialize(byte[] value)
        {
            using (Profiler.Task("Deserialize"))
            {
                if (value == null)
                    return EntityValues.Empty;

                var uncompressedValue = Unzip(value);

                string valuesText;

                using (Profiler.Task("GetString"))
                    valuesText = Encoding.UTF8.GetString(uncompressedValue);

                using (Profiler.Task("JsonDeserialize"))
                    return JsonConvert.DeserializeObject<EntityValues>(valuesText, JsonSerializerSettings);
            }
        }

        public static byte[] SerializeChanges(this ChangeDto[] changes)
        {
            using (Profiler.Task("SerializeChanges"))
            {
                string changesText;

                using (Profiler.Task("JsonSerialize"))
                    changesText = JsonConvert.SerializeObject(changes);

                byte[] changesBytes;

                using (Profiler.Task("GetBytes"))
                    changesBytes = Encoding.UTF8.GetBytes(changesText);

                using (Profiler.Task("Zip"))
                    return Zip(changesBytes);
            }
        }

        public static ChangeDto[] DeserializeChanges(byte[] value)
        {
            using (Profiler.Task("DeserializeChanges"))
            {
                // Unlike Deserialize there is no null check here: a null array reaches the
                // MemoryStream constructor, which throws ArgumentNullException.
                var uncompressedValue = Unzip(value);

                string changesText;

                using (Profiler.Task("GetString"))
                    changesText = Encoding.UTF8.GetString(uncompressedValue);

                using (Profiler.Task("JsonDeserialize"))
                    return JsonConvert.DeserializeObject<ChangeDto[]>(changesText, JsonSerializerSettings);
            }
        }

        private static byte[] Zip(byte[] bytes)
        {
            using (var input = new MemoryStream(bytes))
            using (var output = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray so its final block and footer
                // reach output; disposing it also closes output, and MemoryStream.ToArray still
                // works on a closed stream.
                using (var gzipStream = new GZipStream(output, CompressionMode.Compress))
                    input.CopyTo(gzipStream);

                return output.ToArray();
            }
        }

        private static byte[] Unzip(byte[] bytes)
        {
            using (Profiler.Task("Unzip"))
            using (var input = new MemoryStream(bytes))
            using (var output = new MemoryStream())
            {
                // Decompression reads the whole gzip stream into output; ToArray then copies the
                // bytes out.
                using (var gzipStream = new GZipStream(input, CompressionMode.Decompress))
                    gzipStream.CopyTo(output);

                return output.ToArray();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Lordario.Protocal.Utils
{
    /// <summary>
    /// Caches the model of each headset seen, as one JSON object from MAC to model in
    /// HeadsetModel.json beside the application.
    /// </summary>
    public class JsonFileUtil
    {
        private static readonly JsonFileUtil instance = new JsonFileUtil();

        private static readonly object lockFile = new object();

        private readonly string _filePath = Path.Combine(AppContext.BaseDirectory, "HeadsetModel.json");

        public static JsonFileUtil Instance
        {
            get { return instance; }
        }

        public void writeToJsonFile(string mac, string model)
        {
            lock (lockFile)
            {
                Dictionary<string, string> models = ReadAll();
                models[mac] = model;
                File.WriteAllText(_filePath, JsonConvert.SerializeObject(models, Formatting.Indented));
            }
        }

        /// <summary>
        /// Returns "" when the MAC has no cached model.
        /// </summary>
        public string readFromJsonFile(string mac)
        {
            lock (lockFile)
            {
                return ReadAll().TryGetValue(mac, out string model) ? model : "";
            }
        }

        private Dictionary<string, string> ReadAll()
        {
            if (!File.Exists(_filePath))
            {
                return new Dictionary<string, string>();
            }
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_filePath)) ?? new Dictionary<string, string>();
        }
    }
}

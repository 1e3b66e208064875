/*
 * Backs a discovery configuration with a JSON file. Load reads the file once into memory.
 * ChangeEndpoint rewrites the file's address and port, then updates the in-memory endpoint and
 * raises Changed. The wait times are read only at load. The file can also be deleted or moved
 * aside to a .bak copy.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace Evvovik.Discovery.Configuration
{
   public class JsonFileDiscoveryConfiguration : IDiscoveryConfiguration
   {
      private readonly string _filePath;
      public IPEndPoint Endpoint { get; private set; }

      public TimeSpan MinResponseWaitTime { get; private set; }

      public TimeSpan MaxResponseWaitTime { get; private set; }

      public event EventHandler<DiscoveryConfigurationEventArgs> Changed;

      /// <summary>
      /// Private so that instances come only from Load, which fills the properties.
      /// </summary>
      private JsonFileDiscoveryConfiguration(string filePath)
      {
         if (filePath == null)
            throw new ArgumentNullException(nameof(filePath));

         _filePath = filePath;
      }

      public void ChangeEndpoint(IPEndPoint endPoint)
      {
         if (endPoint == null)
            throw new ArgumentNullException(nameof(endPoint));

         // Re-reads the file so the other fields are written back as they currently are on disk
         // rather than from memory.
         var file = GetJsonFile(_filePath);

         // save in file
         file.Address = endPoint.Address.ToString();
         file.Port = endPoint.Port;
         File.WriteAllText(_filePath, JsonConvert.SerializeObject(file, Formatting.Indented));

         // change local data
         Endpoint = endPoint;

         // inform the observers
         Changed?.Invoke(this, new DiscoveryConfigurationEventArgs(this));
      }

      public static JsonFileDiscoveryConfiguration Load(string path)
      {
         var file = GetJsonFile(path);

         // IPAddress.Parse throws when the stored address string is not a valid IP literal.
         return new JsonFileDiscoveryConfiguration(path)
         {
            Endpoint = new IPEndPoint(IPAddress.Parse(file.Address), file.Port),
            MinResponseWaitTime = file.MinResponseWaitTime,
            MaxResponseWaitTime = file.MaxResponseWaitTime
         };
      }

      private static JsonFile GetJsonFile(string path)
      {
         return JsonConvert.DeserializeObject<JsonFile>(File.ReadAllText(path));
      }

      public void DeleteConfigFile()
      {
         File.Delete(_filePath);
      }

      public void RenameConfigFile()
      {
         // An existing backup is deleted first because File.Move fails when the destination
         // exists; for example, config.json becomes config.json.bak.
         var newFilePath = _filePath + ".bak";
         if (File.Exists(newFilePath))
            File.Delete(newFilePath);

         File.Move(_filePath, newFilePath);
      }

      private sealed class JsonFile
      {
         public string Address { get; set; }

         public int Port { get; set; }

         public TimeSpan MinResponseWaitTime { get; set; }

         public TimeSpan MaxResponseWaitTime { get; set; }
      }
   }
}

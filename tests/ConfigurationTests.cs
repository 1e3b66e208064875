/*
 * Tests the two discovery configuration sources: an in-memory one built from an endpoint and two
 * wait times, and one loaded from a JSON file. Each test writes its own file into a fresh
 * temporary directory, which is removed in Dispose. The tests check that changing the endpoint
 * raises Changed with the new endpoint and that the file version also writes that endpoint back to
 * disk. They also check that the file can be moved aside to a backup, and that bad input is
 * rejected.
 */
using System;
using System.IO;
using System.Net;
using Evvovik.Discovery.Configuration;

namespace Evvovik.Discovery.Tests
{
   public class ConfigurationTests : IDisposable
   {
      private static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("239.1.2.3"), 4000);
      /// <summary>
      /// xUnit builds a new instance for each test, so each test gets its own directory and files
      /// cannot leak between tests.
      /// </summary>
      private readonly DirectoryInfo _directory = Directory.CreateTempSubdirectory();

      public void Dispose() => _directory.Delete(true);

      private string WriteFile(string address)
      {
         var path = Path.Combine(_directory.FullName, "discovery.json");
         // The doubled braces are literal JSON braces in the interpolated string. The wait times
         // are TimeSpan text, so "00:00:01" is one second and "00:00:03" is three.
         File.WriteAllText(path, $"{{ \"Address\": \"{address}\", \"Port\": 4000, \"MinResponseWaitTime\": \"00:00:01\", \"MaxResponseWaitTime\": \"00:00:03\" }}");
         return path;
      }

      [Fact]
      public void InMemoryChangeEndpointRaisesChangedWithTheNewEndpoint()
      {
         // A minimum wait of zero is accepted here; the next test shows that one tick below zero
         // is rejected.
         var configuration = new InMemoryDiscoveryConfiguration(Group, TimeSpan.Zero, TimeSpan.FromSeconds(1));
         IPEndPoint seen = null;
         configuration.Changed += (sender, e) => seen = e.Config.Endpoint;

         var next = new IPEndPoint(Group.Address, 4001);
         configuration.ChangeEndpoint(next);

         Assert.Equal(next, seen);
      }

      [Fact]
      public void InMemoryRejectsANegativeMinimumWait()
      {
         Assert.Throws<ArgumentException>(() => new InMemoryDiscoveryConfiguration(Group, TimeSpan.FromTicks(-1), TimeSpan.FromSeconds(1)));
      }

      [Fact]
      public void JsonFileLoadReadsEndpointAndWaitTimes()
      {
         var configuration = JsonFileDiscoveryConfiguration.Load(WriteFile("239.1.2.3"));

         Assert.Equal(Group, configuration.Endpoint);
         Assert.Equal(TimeSpan.FromSeconds(1), configuration.MinResponseWaitTime);
         Assert.Equal(TimeSpan.FromSeconds(3), configuration.MaxResponseWaitTime);
      }

      [Fact]
      public void JsonFileChangeEndpointWritesItBackAndRaisesChanged()
      {
         var path = WriteFile("239.1.2.3");
         var configuration = JsonFileDiscoveryConfiguration.Load(path);
         var raised = false;
         // The flag is set only when the raised configuration already carries the new port 4001,
         // not merely when the event fires.
         configuration.Changed += (sender, e) => raised = e.Config.Endpoint.Port == 4001;

         configuration.ChangeEndpoint(new IPEndPoint(IPAddress.Parse("239.1.2.4"), 4001));

         // Loading a second time from the same path proves the change reached the disk. The
         // unchanged wait times show that only the endpoint was rewritten.
         var reloaded = JsonFileDiscoveryConfiguration.Load(path);
         Assert.True(raised);
         Assert.Equal(new IPEndPoint(IPAddress.Parse("239.1.2.4"), 4001), reloaded.Endpoint);
         Assert.Equal(TimeSpan.FromSeconds(1), reloaded.MinResponseWaitTime);
         Assert.Equal(TimeSpan.FromSeconds(3), reloaded.MaxResponseWaitTime);
      }

      [Fact]
      public void JsonFileRenameReplacesAnOlderBackup()
      {
         var path = WriteFile("239.1.2.3");
         // An existing backup with other content must be overwritten. Afterwards the backup holds
         // the current file, which still names 239.1.2.3.
         File.WriteAllText(path + ".bak", "old");

         JsonFileDiscoveryConfiguration.Load(path).RenameConfigFile();

         Assert.False(File.Exists(path));
         Assert.Contains("239.1.2.3", File.ReadAllText(path + ".bak"));
      }

      [Fact]
      public void JsonFileLoadFailsOnAMalformedAddress()
      {
         // The last part of the address is not a number, so Load is expected to fail with a
         // FormatException.
         Assert.Throws<FormatException>(() => JsonFileDiscoveryConfiguration.Load(WriteFile("239.1.2.x")));
      }
   }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using SyvaBex.Cloud.REST.Stub;
using Xunit;

namespace SyvaBex.Cloud.REST.Tests
{
    /// <summary>
    /// Starts the service's stand-in from stubs/ on a free loopback port and points the client's
    /// requests at it through the HTTP proxy setting, as a program that uses the library would.
    /// </summary>
    public class StandIn : IDisposable
    {
        public const string User = "demo";
        public const string Password = "secret";

        readonly WebApplication app;

        public StandIn()
        {
            this.app = Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            this.app.StartAsync().Wait();
            HttpClient.DefaultProxy = new WebProxy(this.app.Urls.First());
        }

        public static byte[] DataFile(string path)
        {
            return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", path));
        }

        public void Dispose()
        {
            this.app.StopAsync().Wait();
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}

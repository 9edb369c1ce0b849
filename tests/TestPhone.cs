using System;
using System.IO;
using System.Net;
using Phone;
using Xunit;

// The radio's setting, its paired list and HOME belong to the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NuiBlue.Tests
{
    /// <summary>
    /// A stand-in phone over a temporary folder, with the radio pointed at it, and HOME in a
    /// temporary folder that has Documents and Pictures.
    /// </summary>
    public sealed class TestPhone : IDisposable
    {
        public const string Pin = "1234";

        public readonly string Root = Directory.CreateTempSubdirectory("phone").FullName;

        public readonly string Home = Directory.CreateTempSubdirectory("home").FullName;

        private readonly StandInPhone phone;

        private readonly Random random = new Random();

        public TestPhone(string address)
        {
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            Directory.CreateDirectory(Path.Combine(Home, "Pictures"));
            Environment.SetEnvironmentVariable("HOME", Home);
            phone = new StandInPhone(Root, new IPEndPoint(IPAddress.Loopback, 0), address, Pin);
            Environment.SetEnvironmentVariable("BLUETOOTH_PHONE", "127.0.0.1:" + phone.Start());
        }

        /// <summary>
        /// Writes size random bytes to a file under the phone's folder, or under HOME when the
        /// path starts with "~/", and returns its full path.
        /// </summary>
        public string Add(string path, int size)
        {
            string full = path.StartsWith("~/") ? Path.Combine(Home, path[2..]) : Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            byte[] data = new byte[size];
            random.NextBytes(data);
            File.WriteAllBytes(full, data);
            return full;
        }

        /// <summary>
        /// Stops listening; the radio still points at the port, where nothing answers now.
        /// </summary>
        public void Stop()
        {
            phone.Stop();
        }

        public void Dispose()
        {
            phone.Stop();
            Directory.Delete(Root, true);
            Directory.Delete(Home, true);
        }
    }
}

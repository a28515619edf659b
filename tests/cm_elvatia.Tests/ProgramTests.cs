using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace cm_elvatia.Tests
{
    /// <summary>
    /// The booking API stand-in, started once for a test class on a free loopback port.
    /// </summary>
    public class StandIn : IDisposable
    {
        public readonly string Url;
        private readonly Process process;

        public StandIn()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port + "/api/v2";
            process = Process.Start(Dotnet(AppContext.BaseDirectory, "BookingApi.dll", "--urls", "http://127.0.0.1:" + port, "invite=CODE1", "invite=CODE2", "invite=CODE3", "bookings=bookings.json"));
            process.BeginOutputReadLine();
            for (var deadline = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    return;
                }
                catch (SocketException) when (DateTime.Now < deadline && !process.HasExited)
                {
                }
            }
        }

        /// <summary>
        /// A dotnet command in the folder, with its console output redirected.
        /// </summary>
        public static ProcessStartInfo Dotnet(string folder, params string[] args)
        {
            return new ProcessStartInfo("dotnet", args) { RedirectStandardOutput = true, WorkingDirectory = folder };
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    public class ProgramTests : IClassFixture<StandIn>, IDisposable
    {
        private readonly StandIn api;
        private readonly string folder;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own folder while sharing
        /// one StandIn; the tests read log/elvatia.log from the log subfolder.
        /// </summary>
        public ProgramTests(StandIn api)
        {
            this.api = api;
            folder = Directory.CreateTempSubdirectory("elvatia").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "log"));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs the built program in the test's working folder, as a user does, and returns its exit
        /// code and console output.
        /// </summary>
        private (int code, string output) Run(params string[] args)
        {
            var start = StandIn.Dotnet(folder, args.Prepend(Path.Combine(AppContext.BaseDirectory, "cm_elvatia.dll")).ToArray());
            start.Environment["ELVATIA_API_URL"] = api.Url;
            using var process = Process.Start(start);
            // Reading all output before WaitForExit avoids a deadlock with the program blocked on
            // a full pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private string Read(string file)
        {
            return File.ReadAllText(Path.Combine(folder, file));
        }

        [Fact]
        public void InviteTokenSavesEachApplicationAndRefusesAUsedCode()
        {
            Assert.Equal(0, Run("action=invite-token", "token=CODE1", "application=Hotel").code);
            Assert.Equal(0, Run("action=invite-token", "token=CODE2", "application=Other").code);
            string saved = Read("elvatia-tokens.json");
            var tokens = JsonDocument.Parse(saved).RootElement;
            // Both saves go into one file under lower-case keys, and the two invites must give
            // different tokens.
            Assert.NotEqual(tokens.GetProperty("hotel").GetString(), tokens.GetProperty("other").GetString());

            var reused = Run("action=invite-token", "token=CODE1", "application=third");
            Assert.Equal(3, reused.code);
            Assert.Contains("Error (400) ", reused.output);
            Assert.Equal(saved, Read("elvatia-tokens.json"));
            string log = Read(Path.Combine("log", "elvatia.log"));
            Assert.Contains("Setup response received: OK", log);
            Assert.Contains("Error (400) ", log);
        }

        [Fact]
        public void DownloadBookingsWritesEveryPageModifiedSinceTheFixedMoment()
        {
            Assert.Equal(0, Run("action=invite-token", "token=CODE3", "application=Hotel").code);
            // HOTEL still finds the token saved for Hotel. With two bookings a page, five bookings
            // take three pages, so this passes only if each nextPageLink is followed.
            Assert.Equal(0, Run("action=download-bookings", "application=HOTEL").code);
            var bookings = JsonDocument.Parse(Read("elvatia-bookings.json")).RootElement;
            Assert.Equal(new[] { 102, 104, 105, 106, 107 }, bookings.EnumerateArray().Select(b => b.GetProperty("id").GetInt32()));
            var booking = bookings[1];
            Assert.Equal("Patel", booking.GetProperty("lastName").GetString());
            Assert.Equal(910, booking.GetProperty("invoiceItems")[0].GetProperty("amount").GetInt32());
            Assert.True(booking.GetProperty("actions").GetProperty("checkAvailability").GetBoolean());
            Assert.Contains("Downloaded 5 bookings", Read(Path.Combine("log", "elvatia.log")));

            // No token was saved for this name, which gives exit code 5.
            Assert.Equal(5, Run("action=download-bookings", "application=nobody").code);
        }

        [Fact]
        public void MissingActionOrParameterGivesItsExitCode()
        {
            // No arguments gives 2; an action missing a needed parameter gives 1.
            Assert.Equal(2, Run().code);
            Assert.Equal(1, Run("action=invite-token", "application=Hotel").code);
            Assert.Equal(1, Run("action=download-bookings").code);
            Assert.Contains("required", Read(Path.Combine("log", "elvatia.log")));
        }
    }
}

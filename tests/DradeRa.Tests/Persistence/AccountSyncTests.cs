using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using AccountServer;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Persistence
{
    /// <summary>
    /// Shares the Engine collection with the other persistence tests, so xUnit runs them one at a
    /// time; they all touch process-wide state such as environment variables and the static save.
    /// </summary>
    [Collection("Engine")]
    public class AccountSyncTests
    {
        /// <summary>
        /// Instance and non-public members, used to reach FantasyAccountSync's private coroutines
        /// and its pairCode field.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Starts the game as the player does and waits for the account host to settle.</summary>
        static FantasyAccountSync BootDevice()
        {
            // Boots the game the same way the player does; sync runs in frames, so the next line
            // steps up to 30 frames until the instance exists and is idle, and fails the test
            // otherwise.
            global::Player.Program.Boot();
            Assert.True(SaveEnvironment.StepUntil(() => FantasyAccountSync.Instance != null && !FantasyAccountSync.Busy, 30));
            return FantasyAccountSync.Instance;
        }

        /// <summary>What the account screen's buttons start: an operation run under Guarded.</summary>
        static void Run(FantasyAccountSync sync, string operation)
        {
            // Invoking a coroutine method only builds its enumerator; nothing runs until the
            // Guarded wrapper around it is started on the next line.
            var body = (IEnumerator)typeof(FantasyAccountSync).GetMethod(operation, Private).Invoke(sync, null);
            sync.StartCoroutine((IEnumerator)typeof(FantasyAccountSync).GetMethod("Guarded", Private).Invoke(sync, new object[] { body }));
            // Allows 120 frames, which is more than boot gets, because a guarded operation makes
            // HTTP round trips to the server.
            Assert.True(SaveEnvironment.StepUntil(() => !FantasyAccountSync.Busy, 120));
        }

        /// <summary>
        /// Writes the code into the private field that the account screen's text entry fills, then
        /// runs the Link operation that reads it.
        /// </summary>
        static void Link(FantasyAccountSync sync, string code)
        {
            typeof(FantasyAccountSync).GetField("pairCode", Private).SetValue(sync, code);
            Run(sync, "Link");
        }

        /// <summary>
        /// Asks the server for a new pair code as the account owner, using the bearer token already
        /// set on the client, and blocks on the result.
        /// </summary>
        static string PairCode(HttpClient owner) =>
            JsonNode.Parse(owner.PostAsync("/v1/pair", new StringContent("{}")).Result.Content.ReadAsStringAsync().Result)["code"].GetValue<string>();

        [Fact]
        public void ALinkedDeviceUploadsItsSaveAndASecondDeviceClaimsAPairCodeAndReceivesIt()
        {
            // The port, the server and the redirect variable are all set before the first boot,
            // because the game is expected to contact the server as soon as it is linked.
            int port = FreePort();
            StandInAccountServer server = StandInAccountServer.Start(port);
            System.Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", "accounts.example=http://127.0.0.1:" + port);
            try
            {
                StandInAccountServer.Device mac = server.CreateAccount("Robin");
                using var owner = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };
                owner.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", mac.token);
                // The seed save has base revision 0 and a version 1 package with two entries:
                // active slot 0, and slot 0's display name.
                string first = "{\"baseRevision\":0,\"package\":{\"version\":1,\"entries\":[" +
                    "{\"key\":\"DradeRa.SaveSlots.Active\",\"type\":\"int\",\"intValue\":0}," +
                    "{\"key\":\"DradeRa.SaveSlotV2.0.DisplayName\",\"type\":\"string\",\"stringValue\":\"Mac\"}]}}";
                Assert.Equal(HttpStatusCode.OK, owner.PutAsync("/v1/save", new StringContent(first, Encoding.UTF8, "application/json")).Result.StatusCode);

                // Starting from an empty folder means the slot name checked after linking can only
                // have come from the server.
                SaveEnvironment.Fresh();
                FantasyAccountSync one = BootDevice();
                Link(one, PairCode(owner));
                Assert.Equal("Mac", DradeRaSave.ActiveSlotName);
                // Local progress is changed and marked, and then Sync pushes it to the account.
                DradeRaSave.AddFish(4);
                DradeRaSave.MarkProgress();
                Run(one, "Sync");
                JsonNode account = JsonNode.Parse(owner.GetStringAsync("/v1/save").Result);
                // A revision of at least 2 shows that the device's upload landed on top of the
                // seeded one.
                Assert.True(account["revision"].GetValue<int>() >= 2);
                // Four fish added in slot 0 appear on the server under slot 0's Fish.Raw key.
                Assert.Contains(account["package"]["entries"].AsArray(), e => e["key"].GetValue<string>() == "DradeRa.SaveSlotV2.0.Fish.Raw" && e["intValue"].GetValue<int>() == 4);

                // A second fresh folder stands for another device; zero fish proves nothing was
                // left over locally.
                SaveEnvironment.Fresh();
                Assert.Equal(0, DradeRaSave.FishInventory);
                FantasyAccountSync two = BootDevice();
                Link(two, PairCode(owner));
                // After linking, the four fish and the slot name must have come down from the
                // account.
                Assert.Equal(4, DradeRaSave.FishInventory);
                Assert.Equal("Mac", DradeRaSave.ActiveSlotName);
            }
            finally
            {
                // Clears the redirect and stops the server even when an assertion fails, so later
                // tests in the collection are not pointed at a dead port.
                System.Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT", null);
                server.Stop();
            }
        }

        /// <summary>
        /// The rows, in order: both sides moved, so conflict; the account went back from revision 3
        /// to 2, so conflict even with no local change; only the account moved, so no conflict; the
        /// local hash already equals the remote hash, so no conflict; local revision 0, so no
        /// conflict.
        /// </summary>
        [Theory]
        [InlineData(3, 5, "local", "synced", "remote", true)]
        [InlineData(3, 2, "same", "same", "remote", true)]
        [InlineData(3, 5, "same", "same", "remote", false)]
        [InlineData(3, 5, "remote", "synced", "remote", false)]
        [InlineData(0, 1, "local", "synced", "remote", false)]
        public void AConflictNeedsBothCopiesToHaveMovedOrTheAccountToGoBack(int local, int remote, string localHash, string syncedHash, string remoteHash, bool conflict)
        {
            // The arguments are local revision, remote revision, local hash, last synced hash and
            // remote hash.
            Assert.Equal(conflict, FantasyAccountSync.HasConflict(local, remote, localHash, syncedHash, remoteHash));
        }

        [Fact]
        public void ThePackageHashIgnoresEntryOrderAndUnusedValueFields()
        {
            // Each entry carries a stray value in a field that does not match its type: text on
            // the int entry, and an int on the float entry.
            var a = new FantasySaveTransfer.Entry { key = "DradeRa.SaveSlots.Active", type = "int", intValue = 1, stringValue = "left over" };
            var b = new FantasySaveTransfer.Entry { key = "DradeRa.SaveSlotV2.1.Gold", type = "float", floatValue = 2.5f, intValue = 9 };
            string hash = FantasyAccountSync.Hash(new FantasySaveTransfer.Package { version = 1, entries = new[] { a, b } });
            // The second package has a different version, reverses the order and drops the stray
            // fields; the hashes match, so the hash covers neither entry order, version nor the
            // unused value fields.
            Assert.Equal(hash, FantasyAccountSync.Hash(new FantasySaveTransfer.Package
            {
                version = 7,
                entries = new[]
                {
                    new FantasySaveTransfer.Entry { key = b.key, type = b.type, floatValue = b.floatValue },
                    new FantasySaveTransfer.Entry { key = a.key, type = a.type, intValue = a.intValue }
                }
            }));
            // 64 lowercase hexadecimal characters, which is 32 bytes of hash.
            Assert.Equal(64, hash.Length);
            Assert.True(hash.All(c => "0123456789abcdef".Contains(c)));
        }
    }
}

/*
 * Drives Installer requests and records every DoneMessage its event delivers. collect subscribes a
 * handler that appends each message under a lock and sets a reset event on the first message that
 * is not progress. Each test then waits up to ten seconds, pauses briefly so that a late duplicate
 * would also arrive, and asserts that exactly one message came. queue builds a network
 * PrinterDetails with a fixed address and driver, so results can be compared field by field after
 * the JSON round trip.
 */
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetworkUtils;
using PrinterInformation;
using PrinterInstaller;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The installer's request sequence as ConfigSync and WindowsMigrate wait on it: one
    /// DoneMessage per request, also when it is empty or cancelled, with the queues as a
    /// PrinterDetails array; progress only for a UI handle.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// One recorded DoneMessage: the installer's handle, the kind of action and the JSON
        /// payload.
        /// </summary>
        private class Message
        {
            public int handle;
            public Installer.instAction action;
            public string JSON;
        }

        private static List<Message> collect(Installer installer, out ManualResetEvent done)
        {
            List<Message> messages = new List<Message>();
            ManualResetEvent finished = new ManualResetEvent(false);
            installer.DoneMessage += new Installer.InstallMsgHandler((handle, action, JSON) =>
            {
                // The lock keeps adds from the handler apart from the test's reads in case the
                // event is raised on another thread.
                lock (messages)
                {
                    messages.Add(new Message { handle = handle, action = action, JSON = JSON });
                }
                // Progress may arrive any number of times; only a final message releases the
                // waiting test.
                if (action != Installer.instAction.progress)
                {
                    finished.Set();
                }
            });
            done = finished;
            return messages;
        }

        private static PrinterDetails queue(string name, string resId, PrinterStatus status)
        {
            PrinterDetails p = new PrinterDetails();
            p.name = name;
            p.signId = "A1B";
            p.resId = resId;
            p.ipAddress = NetworkAddress.Parse("192.0.2.10");
            p.driverInfo = new DriverInfo("Generic Driver", "1.0", "prnge001.inf");
            p.attr = PrinterDetails.Attributes.network;
            p.status = status;
            return p;
        }

        [Fact]
        public void AnEmptyRequestIsDoneOnceWithAnEmptyList()
        {
            // 7 plays a UI handle and must come back unchanged in the message.
            Installer installer = new Installer(7);
            ManualResetEvent done;
            List<Message> messages = collect(installer, out done);

            // An empty array still has to produce one install message, whose JSON is an empty
            // array.
            installer.BeginInstall(new PrinterDetails[0], false);

            Assert.True(done.WaitOne(10000));
            // This grace period lets a second, duplicate DoneMessage be counted before
            // Assert.Single.
            Thread.Sleep(200);
            Message m = Assert.Single(messages);
            Assert.Equal(7, m.handle);
            Assert.Equal(Installer.instAction.install, m.action);
            Assert.Empty(JsonConvert.DeserializeObject<PrinterDetails[]>(m.JSON));
        }

        [Fact]
        public void ACancelledRequestIsDoneOnceAndLeavesItsQueues()
        {
            Installer installer = new Installer(3);
            ManualResetEvent done;
            List<Message> messages = collect(installer, out done);
            PrinterDetails[] request = { queue("Office", "q1", PrinterStatus.Success), queue("Lobby", "q2", PrinterStatus.Success) };

            // Cancel comes before the request starts.
            installer.Cancel();
            installer.BeginInstall(request, false);

            Assert.True(done.WaitOne(10000));
            Thread.Sleep(200);
            // No queue was started, so the UI handle gets no progress either.
            Message m = Assert.Single(messages);
            Assert.Equal(Installer.instAction.install, m.action);
            PrinterDetails[] result = JsonConvert.DeserializeObject<PrinterDetails[]>(m.JSON);
            // The result keeps the request's order and names.
            Assert.Equal(new[] { "Office", "Lobby" }, new[] { result[0].name, result[1].name });
            Assert.All(result, p => Assert.Equal(PrinterStatus.Success, p.status));
            Assert.Equal("192.0.2.10", result[0].ipAddress.ToString(false));
            // The caller's own array must stay unchanged as well.
            Assert.All(request, p => Assert.Equal(PrinterStatus.Success, p.status));
        }

        [Fact]
        public void TheServicesOwnRequestGetsNoProgress()
        {
            // -1 is the service's own handle; such requests get no progress messages, so the
            // single message is the remove result.
            Installer installer = new Installer(-1);
            ManualResetEvent done;
            List<Message> messages = collect(installer, out done);

            installer.BeginRemove(new[] { queue("Office", "q1", PrinterStatus.Removed) }, true);

            Assert.True(done.WaitOne(10000));
            Thread.Sleep(200);
            Message m = Assert.Single(messages);
            Assert.Equal(-1, m.handle);
            Assert.Equal(Installer.instAction.remove, m.action);
            Assert.Equal("q1", JsonConvert.DeserializeObject<PrinterDetails[]>(m.JSON)[0].resId);
        }
    }
}

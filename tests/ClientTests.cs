/*
 * Drives ClientBase against loopback sockets and the stub server, checking each outcome by waiting
 * on lines in a Peer's EventLog rather than on event order. The tests cover a failed connect,
 * reconnecting after the server drops, the join/chat/rename/leave events two players see, and the
 * server echoing the addresses a player sends. A further test writes every Settings field through
 * Save and reads the XML back. A wait that runs out fails the test, so each check holds within a
 * few seconds.
 */
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Client;
using WStandardLibrary.IO.Settings;
using Xunit;

namespace Tests
{
    public class ClientTests
    {
        [Fact]
        public void ConnectFailsOnAClosedPortAndReconnectsWhenTheServerDrops()
        {
            // Starting a listener on port 0 and stopping it again gives a port that was free a
            // moment ago and now has nobody listening, so the first Connect is expected to log
            // "failed".
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using Peer peer = new Peer();
            peer.Client.Connect("localhost", port);
            peer.Log.Expect("failed");

            // client_OnDisconnected reconnects unless the user disconnected.
            bool isLocallyDisconnected = false;
            peer.Client.OnDisconnected += () => { if (!isLocallyDisconnected && !peer.Client.IsConnected) peer.Client.Connect("localhost", port); };
            // A listener is reopened on the same port. Accepting the connection and closing it at
            // once makes the client see the server drop; the handler above then calls Connect
            // again while isLocallyDisconnected is still false.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            peer.Client.Connect("localhost", port);
            listener.AcceptSocket().Close();
            peer.Log.Expect("disconnected");
            // Pending turns true only once that second connection arrives. SpinUntil returns false
            // after 5000 ms, which fails the assert.
            Assert.True(SpinWait.SpinUntil(listener.Pending, 5000));
            using Socket reconnected = listener.AcceptSocket();
            Assert.True(SpinWait.SpinUntil(() => peer.Client.IsConnected, 5000));

            // The flag is set before Disconnect, so the handler skips its Connect. SpinUntil
            // returning false over 500 ms shows that no new connection came in.
            isLocallyDisconnected = true;
            peer.Client.Disconnect();
            Assert.False(peer.Client.IsConnected);
            Assert.False(SpinWait.SpinUntil(listener.Pending, 500));
        }

        [Fact]
        public void PlayersChatAndSeeEachOtherJoinRenameAndLeave()
        {
            Server.Server server = Peer.StartServer();
            using Peer anna = Peer.Join(server, "Anna", "0.0.0.0");
            using Peer ben = Peer.Join(server, "Ben", "0.0.0.0");
            // Ben names himself after Anna, so the server first sends him "user joins" for each
            // named user, Anna among them. Anna learns of Ben through SendToAll.
            ben.Log.Expect("Anna joins");
            anna.Log.Expect("Ben joins");

            // The server relays "Ben\nhello\nthere". The expected line shows the client splitting
            // only at the first newline, so the message keeps its own newline.
            ben.Client.SendUserMessage("hello\nthere");
            anna.Log.Expect("Ben: hello\nthere");
            // SendToAll includes the sender, so Ben gets his own message back.
            ben.Log.Expect("Ben: hello\nthere");

            ben.Client.ChangeName("Bert");
            // The server sends the old name, a newline and the new name, and only then stores the
            // new name.
            anna.Log.Expect("Ben is now Bert");
            ben.Client.Disconnect();
            // Leave uses the name the server holds at that moment, so Anna sees the new name,
            // Bert.
            anna.Log.Expect("Bert leaves");
        }

        [Fact]
        public void TheServerConfirmsTheSourceAndBroadcastAddresses()
        {
            using Peer anna = Peer.Join(Peer.StartServer(), "Anna", "0.0.0.0");
            // The server echoes CustomSource and Broadcast as they stand after TryParse. The
            // expected lines are therefore the parsed addresses written in their usual dotted
            // form.
            anna.Client.SendCustomIPAddress(IPAddress.Parse("127.0.0.2"));
            anna.Client.SendBroadcastAddress(IPAddress.Parse("127.0.0.255"));
            anna.Log.Expect("source 127.0.0.2");
            anna.Log.Expect("broadcast address 127.0.0.255");
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            // The load below reads settings.xml, so the test depends on Save writing that file
            // name in the working directory.
            Settings settings = Settings.Current;
            settings.ServerIPAddress = "localhost";
            settings.ServerPort = "8600";
            settings.Username = "Anna";
            settings.CurrentAdapterName = "lo";
            settings.AutomaticReconnect = false;
            settings.BroadcastIPAddress = "127.255.255.255";
            settings.UseCustomSourceIPAddress = true;
            settings.CustomSourceIPAddress = "127.0.0.2";
            settings.TunnelType = "Tunnel all UDP Packets";
            settings.Save();

            Settings read = SettingsBase.Load<Settings>("settings.xml");
            Assert.Equal("127.0.0.2", read.CustomSourceIPAddress);
            // Serializing the loaded object again and comparing the two texts checks that every
            // field survives the round trip, not only the one asserted above.
            SettingsBase.Save("read.xml", read);
            Assert.Equal(File.ReadAllText("settings.xml"), File.ReadAllText("read.xml"));
            File.Delete("settings.xml");
            File.Delete("read.xml");
        }
    }
}

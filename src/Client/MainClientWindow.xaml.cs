/*
 * Runs the client's main window: it connects to a server through ClientBase, captures UDP traffic
 * on a chosen network adapter through LocalUdpHandler, relays packets in both directions, and
 * lists each relayed packet in the packet view. Window_Loaded must run first: it creates the
 * client, the packet handler, the UPnP helper and the port information handler, wires their events
 * to each other and to the window, and restores adapter, server and address settings.
 * Window_Closing writes those settings back. Events from ClientBase and the port information
 * handler can arrive on other threads, so most handlers check for the window's dispatcher thread
 * and otherwise re-post themselves there with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WStandardLibrary.Network.Socket.UDP;
using System.Net;
using System.Net.Sockets;
using SharpPcap;
using PcapDevice = SharpPcap.LibPcap.LibPcapLiveDevice;
using System.Threading;
using System.Windows.Threading;
using System.Text;
using System.Text.RegularExpressions;

namespace Client
{
    /// <summary>
    /// This class handles presentation and user interaction.
    /// </summary>
    public partial class MainClientWindow : Window
    {
        ClientBase client;
        /// <summary>
        /// Name sent to the server after each successful connection; kept in step with the username
        /// text box by its TextChanged handler.
        /// </summary>
        private volatile string username;
        private LocalUdpHandler localUdpHandler;
        /// <summary>
        /// Adapter picked in the adapter combo box, which may differ from the one localUdpHandler
        /// is capturing on; null until the first selection.
        /// </summary>
        PcapDevice selectedAdapter = null;
        /// <summary>
        /// Snapshot of the capture devices in the same order as comboBoxAdapters' items, so a combo
        /// box index is also an index into this list; stays null if enumeration throws.
        /// </summary>
        List<PcapDevice> adapterList = null;
        /// <summary>
        /// True unless a connection has succeeded and the user has not pressed Disconnect since;
        /// automatic reconnect only happens while this is false, so a user-requested disconnect
        /// never triggers one.
        /// </summary>
        private bool isLocallyDisconnected = true;
        private PortForwardInformationHandler portInformation;

        private NATUPnP upnp;

        public MainClientWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds and wires every helper object, then restores the saved settings; the helpers must
        /// exist before any other handler here uses them.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Set the default username.
            textBoxUsername.Text = username = Environment.UserName;

            // Initialize the clientbase.
            client = new ClientBase();
            // ClientBase may raise these events off the UI thread, which is why each handler
            // either marshals itself or only calls methods that do.
            client.OnConnectionAttemptSucceeds += client_OnConnectionAttemptSucceeds;
            client.OnConnectionAttemptFails += client_OnConnectionAttemptFails;
            client.OnDisconnected += client_OnDisconnected;
            client.OnUserChangesName += client_OnUserChangesName;
            client.OnUserJoin += client_OnUserJoin;
            client.OnUserLeave += client_OnUserLeave;
            client.OnUserMessage += client_OnUserMessage;

            client.OnBroadcastAddressUpdated += client_OnBroadcastAddressUpdated;
            client.OnSourceAddressUpdated += client_OnSourceAddressUpdated;


            // Created before the port information handler because that handler takes it in its
            // constructor.
            upnp = new NATUPnP();

            // Initialize the localUdpHandler.
            localUdpHandler = new LocalUdpHandler();

            // Initialize the port information handler.
            portInformation = new PortForwardInformationHandler(upnp);
            portInformation.OnFilteredListeningPortsRefreshed += portInformation_OnFilteredListeningPortsRefreshed;
            portInformation.OnFilteredListeningPortsDone += portInformation_OnFilteredListeningPortsDone;
            portInformation.OnFilteredListeningPortsApplicationsDone += portInformation_OnFilteredListeningPortsApplicationsDone;

            // Whenever a UDP Broadcast packet is fetched from another client, broadcast it into the local network.
            client.OnRemoteUserBroadcastsPacket += localUdpHandler.EmulateBroadcastPacket;
            // Both subscribers run for every remote broadcast, so each packet is replayed onto the
            // local network and also listed in the packet view.
            client.OnRemoteUserBroadcastsPacket += addPacketToGui;

            // Whenever the localbase intercepts a UDP broadcast packet, send it to the other clients.
            localUdpHandler.UdpBroadcastPacketArrived += client.BroadcastPacket;
            // Locally captured broadcasts go the other way: out to the server for the other
            // clients, and into the packet view.
            localUdpHandler.UdpBroadcastPacketArrived += addPacketToGui;

            // Whenever a unicast packet is received in this network (that is, as soon as the destination
            // mac address is not the default ffffffffffff)
            // optimize it and process as usual.
            client.OnRemoteUserSendsTargetedPacket += (p) =>
            {
                // The packet is optimized before it is emulated, so the local network receives the
                // optimized form.
                localUdpHandler.OptimizeTargetedPacket(p);
                localUdpHandler.EmulateTargetedPacket(p);

                addPacketToGui(p);
            };

            // Whenever an outgoing network packet is captured, send it to the other clients.
            localUdpHandler.UdpTargetedPacketArrived += (p) =>
            {
                // Captured outgoing targeted packets are forwarded to the server as they are, with
                // no optimizing step on this side.
                client.SendTargetedPacket(p);
                addPacketToGui(p);
            };

            // Adapter enumeration can throw when the capture driver is missing; the error is shown
            // and adapterList stays null, which skips the adapter selection below.
            try
            {
                populateAdapterList();
            }
            catch (Exception)
            {
                MessageBox.Show("An error occurred while trying to populate the network card addresses.\nMake sure you have the correct version of WinPCap installed.\nVisit http://www.winpcap.org/ for more info and downloads.",
                    "Lan Games Over Internet",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            // Binds the port list to the handler's collection; the Done handlers call
            // Items.Refresh after the collection is filled in the background.
            listViewPorts.ItemsSource = portInformation.FilteredListeningPorts;

            // If there are adapters to choose from..
            if (adapterList != null)
            {
                // If there is no previous setting given, use the first available network card.
                if (Settings.Current.CurrentAdapterName == "")
                {
                    // Give the focus to this tab.
                    tabItemNetworkConfiguration.Focus();

                    // If one or more adapter are available, select the first one.
                    if (adapterList.Count > 0)
                    {
                        // Activate the adapter.
                        localUdpHandler.Capture(adapterList[0]);
                        // Runs after Capture so the UPnP helper gets the local address of the
                        // adapter that was just opened; the same pairing recurs at every place
                        // capture starts.
                        upnp.LocalIPAddress = localUdpHandler.LocalIPAddress;

                        // Only a notice: the first adapter stays selected even when there are
                        // several to choose from.
                        if (adapterList.Count > 1)
                        {
                            MessageBox.Show("Multiple network adapters are available and no adapter has been found in the settings.xml file.\n The first available adapter has been selected, but this could be the wrong adapter.\n Make sure the correct adapter is set in the Options tab.",
                                "Network Adapter Configuration",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                    }
                }
                else
                {
                    // search the generated adapterlist for the requested adapter entry.
                    bool foundAdapter = false;
                    // Matches on the device Name, the value Window_Closing stores, not the
                    // Description shown in the combo box.
                    foreach (PcapDevice d in adapterList)
                    {
                        // If the current element's name equals the saved nicname, capture that adapter.
                        if (d.Name == Settings.Current.CurrentAdapterName)
                        {
                            localUdpHandler.Capture(d);
                            upnp.LocalIPAddress = localUdpHandler.LocalIPAddress;
                            foundAdapter = true;
                            break;
                        }
                    }

                    // If there is no automatic network adapter configuration, give a prompt to the user.
                    if (!foundAdapter)
                    {
                        // Shift focus to the network adapter settings tab.
                        tabItemNetworkConfiguration.Focus();

                        MessageBox.Show("The adapter name in the settings.xml file does not match any of the currently available adapters.\n Please set a new adapter.",
                            "Lan Games Over Internet",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }

            // Set the correct startindex of the combobox if there is an adapter.
            if (localUdpHandler.CurrentAdapter != null)
            {
                // Find the index in the combobox items which nicname is equal to the nicname of the selected adapter.
                for (int i = 0; i < comboBoxAdapters.Items.Count; i++)
                {
                    // The combo box holds Descriptions, so the match is done on Description; the
                    // loop does not break, so when two adapters share a description the last one
                    // is selected.
                    if (comboBoxAdapters.Items[i].ToString() == localUdpHandler.CurrentAdapter.Description)
                        // Set the startindex.
                        comboBoxAdapters.SelectedIndex = i;
                }
            }

            // These fields are filled after the adapter step, so an adapter prompt shows before
            // the saved server, username and reconnect values appear.
            textBoxServerAddress.Text = Settings.Current.ServerIPAddress;
            textBoxServerPort.Text = Settings.Current.ServerPort;
            textBoxUsername.Text = Settings.Current.Username;
            checkBoxReconnect.IsChecked = Settings.Current.AutomaticReconnect;

            // set the broadcastaddresses correctly
            IPAddress ip = IPAddress.Broadcast;
            IPAddress.TryParse(Settings.Current.BroadcastIPAddress, out ip);

            checkBoxUseCustomIPAddress.IsChecked = Settings.Current.UseCustomSourceIPAddress;
            textBoxCustomIPAddress.Text = Settings.Current.CustomSourceIPAddress;
            textBoxBroadcastAddress.Text = Settings.Current.BroadcastIPAddress;
            // Setting SelectedItem raises the tunnel type handler, which turns the saved text into
            // localUdpHandler's capture filter.
            comboBoxTunnelType.SelectedItem = getComboboxItem(Settings.Current.TunnelType);

            // The capture broadcast address comes from the saved setting, and Window_Closing saves
            // it back from this same property.
            localUdpHandler.BroadcastCaptureAddress = ip;
        }

        /// <summary>
        /// Maps saved tunnel type text to its combo box item; Window_Closing stores the selected
        /// item's Content text, so these strings must stay equal to that text for the setting to
        /// reload.
        /// </summary>
        private ComboBoxItem getComboboxItem(string s)
        {
            switch (s)
            {
                case "Tunnel UDP Broadcast Packets and UDP Replies": return comboBoxItemTunnelBroadcastAndReplies;
                case "Tunnel UDP Broadcast Packets": return comboBoxItemTunnelBroadcastOnly;
                case "Tunnel all UDP Packets": return comboBoxItemTunnelAllUDP;
                case "Do not tunnel": return comboBoxItemNoTunnel;
            }

            // Any unknown or empty value, such as a missing setting, falls back to tunnelling
            // broadcasts and replies.
            return comboBoxItemTunnelBroadcastAndReplies;
        }

        void client_OnSourceAddressUpdated(IPAddress newAddress)
        {
            // A call from another thread is re-posted to this method through the dispatcher, so
            // the text box is only written on the UI thread.
            if (Dispatcher.Thread == Thread.CurrentThread)
            {
                textBoxCustomIPAddress.Text = newAddress.ToString();
            }
            else
            {
                Dispatcher.BeginInvoke(new AddressDelegate(client_OnSourceAddressUpdated), newAddress);
            }
        }

        void client_OnBroadcastAddressUpdated(IPAddress newAddress)
        {
            if (Dispatcher.Thread == Thread.CurrentThread)
            {
                textBoxBroadcastAddress.Text = newAddress.ToString();
            }
            else
            {
                Dispatcher.BeginInvoke(new AddressDelegate(client_OnBroadcastAddressUpdated), newAddress);
            }
        }

        /// <summary>
        /// Runs when the application names for the listening ports are filled in; it redraws the
        /// list and re-enables the refresh button that refreshPortInfo disabled, ending the
        /// refresh.
        /// </summary>
        void portInformation_OnFilteredListeningPortsApplicationsDone()
        {
            if (listViewPorts.Dispatcher.Thread == Thread.CurrentThread)
            {
                listViewPorts.Items.Refresh();
                buttonRefreshPortForwardingInformation.IsEnabled = true;
            }
            else
            {
                // Posted at Render priority and re-enters this method, which then passes the
                // thread check; the list box and the list view belong to the same window and share
                // its dispatcher.
                listBoxConnectedUsers.Dispatcher.BeginInvoke(new Action(() =>
                {
                    portInformation_OnFilteredListeningPortsApplicationsDone();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Subscribed in Window_Loaded but takes no action; the list is redrawn by the Done
        /// handlers instead.
        /// </summary>
        void portInformation_OnFilteredListeningPortsRefreshed()
        {
        }

        /// <summary>
        /// Redraws the port list once the filtered ports are known, before their applications are;
        /// the refresh button stays disabled until the applications step.
        /// </summary>
        void portInformation_OnFilteredListeningPortsDone()
        {
            if (listViewPorts.Dispatcher.Thread == Thread.CurrentThread)
            {
                listViewPorts.Items.Refresh();
            }
            else
            {
                listBoxConnectedUsers.Dispatcher.BeginInvoke(new Action(() =>
                {
                    portInformation_OnFilteredListeningPortsDone();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Print marshals itself to the UI thread, so this handler needs no thread check.
        /// </summary>
        private void client_OnUserMessage(string user, string message) { Print(user + ": " + message); }

        /// <summary>
        /// Items.Remove on a name that is not listed does nothing, so a leave for an unknown user
        /// only prints the message.
        /// </summary>
        private void client_OnUserLeave(string user)
        {
            if (listBoxConnectedUsers.Dispatcher.Thread == Thread.CurrentThread)
            {
                listBoxConnectedUsers.Items.Remove(user);
                Print(user + " leaves.");
            }
            else
            {
                // The typed delegate carries the user name through BeginInvoke's argument array;
                // its signature must match this method.
                listBoxConnectedUsers.Dispatcher.BeginInvoke(new AddRemoveUserDelegate(client_OnUserLeave), System.Windows.Threading.DispatcherPriority.Render, user);
            }

        }

        private void client_OnUserJoin(string user)
        {
            if (listBoxConnectedUsers.Dispatcher.Thread == Thread.CurrentThread)
            {
                listBoxConnectedUsers.Items.Add(user);
                Print(user + " joins.");
            }
            else
            {
                listBoxConnectedUsers.Dispatcher.BeginInvoke(new AddRemoveUserDelegate(client_OnUserJoin), System.Windows.Threading.DispatcherPriority.Render, user);
            }
        }

        /// <summary>
        /// The old name is removed and the new one added, so a renamed user moves to the end of the
        /// list.
        /// </summary>
        private void client_OnUserChangesName(string user, string newName)
        {
            if (listBoxConnectedUsers.Dispatcher.Thread == Thread.CurrentThread)
            {
                listBoxConnectedUsers.Items.Remove(user);
                listBoxConnectedUsers.Items.Add(newName);
                Print(user + " changes his/her name to " + newName + ".");
            }
            else
            {
                listBoxConnectedUsers.Dispatcher.BeginInvoke(new NameChangeDelegate(client_OnUserChangesName), System.Windows.Threading.DispatcherPriority.Render, user, newName);
            }

        }

        /// <summary>
        /// Resets the window to the disconnected state and, when reconnect is checked, reuses the
        /// connect button path to reconnect.
        /// </summary>
        void client_OnDisconnected()
        {
            if (listBoxConnectedUsers.Dispatcher.Thread == Thread.CurrentThread)
            {
                Print("Disconnected.");
                changeGuiConnectionState(false);
                // buttonConnect_Click with null arguments takes its connect branch here because
                // the client reports it is no longer connected.
                if (checkBoxReconnect.IsChecked == true && !isLocallyDisconnected) buttonConnect_Click(null, null);
            }
            else
            {
                listBoxConnectedUsers.Dispatcher.BeginInvoke(new Action(() =>
                {
                    client_OnDisconnected();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Both called methods marshal themselves to the UI thread, so no thread check is needed
        /// here.
        /// </summary>
        void client_OnConnectionAttemptFails()
        {
            Print("Connection attempt failed.");
            changeGuiConnectionState(false);
        }

        /// <summary>
        /// After the server accepts the connection, this sends the username, the source address and
        /// the broadcast address, and enables automatic reconnect.
        /// </summary>
        void client_OnConnectionAttemptSucceeds()
        {
            if (checkBoxUseCustomIPAddress.Dispatcher.Thread == Thread.CurrentThread)
            {
                Print("Connected.");
                // From here on a disconnect not requested by the user counts as remote, so
                // client_OnDisconnected may reconnect.
                isLocallyDisconnected = false;
                client.ChangeName(username);

                client.SendCustomIPAddress(checkBoxUseCustomIPAddress.IsChecked == true ? ParseIPAddress(textBoxCustomIPAddress.Text, IPAddress.Any) : IPAddress.Any);
                // Text that is not an IPv4 address falls back to 255.255.255.255.
                client.SendBroadcastAddress(ParseIPAddress(textBoxBroadcastAddress.Text, IPAddress.Broadcast));
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                { client_OnConnectionAttemptSucceeds(); }),
                DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Switches the controls between their connected and disconnected layouts;
        /// buttonConnect_Click calls it with true before the attempt completes, so a failed attempt
        /// is undone by the failure handler.
        /// </summary>
        private void changeGuiConnectionState(bool connected)
        {
            // If it's on the correct thread, do the change, else start it on the right thread.
            if (this.Dispatcher.Thread == Thread.CurrentThread)
            {
                buttonConnect.Content = connected ? "Disconnect" : "Connect";

                // Server address and port can only be edited while disconnected, while chat input
                // and the address controls are enabled only while connected.
                textBoxServerAddress.IsEnabled = textBoxServerPort.IsEnabled = !connected;
                textBoxUserMessageInput.IsEnabled = checkBoxUseCustomIPAddress.IsEnabled = textBoxBroadcastAddress.IsEnabled = connected;

                if (!connected)
                {
                    // The two set buttons are only forced off here; the address text box handlers
                    // enable them again when their text parses.
                    buttonSetBroadcastAddress.IsEnabled = buttonSetCustomIPAddress.IsEnabled = false;
                }

                // The user list is emptied in both directions, so a new connection starts with an
                // empty list that join events then fill.
                listBoxConnectedUsers.Items.Clear();
            }
            else this.Dispatcher.BeginInvoke(new ChangeGuiConnectionStateDelegate(changeGuiConnectionState), DispatcherPriority.Render, connected);
        }

        /// <summary>
        /// Appends a line to the log and scrolls to it; calls from other threads are posted at
        /// Render priority and run later, in posting order.
        /// </summary>
        public void Print(string s)
        {
            if (richTextBoxClientLog.Dispatcher.Thread == Thread.CurrentThread)
            {
                richTextBoxClientLog.AppendText(s + "\r");
                richTextBoxClientLog.ScrollToEnd();
            }
            else
            {
                richTextBoxClientLog.Dispatcher.BeginInvoke(new PrintDelegate(Print), DispatcherPriority.Render, s);
            }
        }

        /// <summary>
        /// Toggles the connection: connects when the client is not connected, otherwise marks the
        /// disconnect as user-requested so no automatic reconnect follows.
        /// </summary>
        private void buttonConnect_Click(object sender, RoutedEventArgs e)
        {
            if (!client.IsConnected)
            {
                // The GUI switches to the connected layout at once, so the button reads Disconnect
                // while the attempt is still running.
                changeGuiConnectionState(true);
                // The port is parsed as a ushort, whose range 0 to 65535 matches TCP and UDP port
                // numbers.
                ushort p = 8500; ushort.TryParse(textBoxServerPort.Text, out p);
                client.Connect(textBoxServerAddress.Text, p);
            }
            else
            {
                // Set before Disconnect so the disconnect handler sees a local disconnect and
                // skips the automatic reconnect.
                isLocallyDisconnected = true;
                client.Disconnect();
            }
        }

        /// <summary>
        /// Return sends the whole input line as a chat message and clears the box.
        /// </summary>
        private void textBoxUserMessageInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                client.SendUserMessage(textBoxUserMessageInput.Text);
                textBoxUserMessageInput.Text = "";
            }
        }

        /// <summary>
        /// Keeps the username field in step with the text box; a change while connected is not sent
        /// until the next successful connection.
        /// </summary>
        private void textBoxUsername_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            username = textBoxUsername.Text;
        }

        /// <summary>
        /// Fills adapterList and the combo box in the same order, which is what lets a combo box
        /// index pick a device from the list.
        /// </summary>
        private void populateAdapterList()
        {
            // Copies the live device list into a new List, so devices that appear later are not
            // shown until the next load.
            adapterList = new List<PcapDevice>(SharpPcap.LibPcap.LibPcapLiveDeviceList.Instance);

            foreach (PcapDevice d in adapterList)
            {
                // Only the Description is shown, the same text Window_Loaded matches to preselect
                // the active adapter.
                string s = string.Format("{0}", d.Description);
                comboBoxAdapters.Items.Add(s);
            }
        }

        /// <summary>
        /// Shows the chosen adapter's details and labels the set button by whether that adapter is
        /// already capturing; also called with null arguments to refresh after starting or stopping
        /// capture.
        /// </summary>
        private void comboBoxAdapters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The set button is only usable while an adapter is selected.
            buttonSetAdapter.IsEnabled = comboBoxAdapters.SelectedIndex > -1;

            // The selected index is used directly as an index into adapterList.
            if (comboBoxAdapters.SelectedIndex == -1) return;

            // Get the description of the device.
            selectedAdapter = adapterList[comboBoxAdapters.SelectedIndex];

            StringBuilder r = new StringBuilder();

            // windows returns an error for pcapdevice fields such as name and description if the adapter is already open.
            try
            {
                r.Append(string.Format("Is Capturing Now: {0}\n", selectedAdapter.Started ? "yes" : "no"));
                r.Append(string.Format("Name: {0}\nDescription: {1}\nIs Loopback Adapter: {2}\n", selectedAdapter.Name, selectedAdapter.Description, selectedAdapter.Loopback ? "yes" : "no"));
            }
            catch (Exception)
            {
                r.Append("Could not fully enumerate this adapters properties.\n");
            }

            // Each address of the adapter is listed on its own line after the basic fields.
            foreach (SharpPcap.LibPcap.PcapAddress p in selectedAdapter.Addresses)
            {
                r.AppendLine(p.ToString());
            }

            textBlockNetworkAdapterDetails.Text = r.ToString();

            // A capturing adapter offers Stop Capturing; any other offers Set This Adapter, which
            // switches capture to it.
            buttonSetAdapter.Content = selectedAdapter.Started == true ? "Stop Capturing" : "Set This Adapter";
        }

        /// <summary>
        /// Acts on the button label chosen in comboBoxAdapters_SelectionChanged: stops a running
        /// capture or moves capture to the selected adapter.
        /// </summary>
        private void buttonSetAdapter_Click(object sender, RoutedEventArgs e)
        {
            if (selectedAdapter == null) return;

            // Started is true only for the adapter that is capturing, so this branch stops the
            // current capture.
            if (selectedAdapter.Started)
            {
                localUdpHandler.StopCapture();
                comboBoxAdapters_SelectionChanged(null, null);
            }
            else
            {
                // The current capture is stopped first so that only one adapter is captured at a
                // time.
                localUdpHandler.StopCapture();
                localUdpHandler.Capture(selectedAdapter);
                upnp.LocalIPAddress = localUdpHandler.LocalIPAddress;
                comboBoxAdapters_SelectionChanged(null, null);
            }
        }

        /// <summary>
        /// Hides the window, stores the current settings, stops capture and saves; a save error is
        /// shown, but the window still closes because the close is not cancelled.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Hidden first so the window disappears while settings are written and capture stops.
            Hide();
            // Save the current settings..
            Settings.Current.CurrentAdapterName = localUdpHandler.CurrentAdapter != null ? localUdpHandler.CurrentAdapter.Name : "";
            Settings.Current.ServerIPAddress = textBoxServerAddress.Text;
            Settings.Current.ServerPort = textBoxServerPort.Text;
            Settings.Current.Username = textBoxUsername.Text;
            Settings.Current.AutomaticReconnect = checkBoxReconnect.IsChecked == true;
            // Stores the broadcast address in use by the capture handler, not the text box, so an
            // address typed but never applied is not saved.
            Settings.Current.BroadcastIPAddress = localUdpHandler.BroadcastCaptureAddress.ToString();
            Settings.Current.UseCustomSourceIPAddress = checkBoxUseCustomIPAddress.IsChecked == true;
            Settings.Current.CustomSourceIPAddress = Settings.Current.UseCustomSourceIPAddress ? ParseIPAddress(textBoxCustomIPAddress.Text, IPAddress.Any).ToString() : IPAddress.Any.ToString();
            // The stored text is the selected item's Content, which getComboboxItem maps back on
            // the next load.
            Settings.Current.TunnelType = (comboBoxTunnelType.SelectedItem as ComboBoxItem).Content.ToString();

            // Stop captures.
            localUdpHandler.StopCapture();

            // Capture has already stopped here, so a failed save leaves nothing running.
            try
            {
                Settings.Current.Save();
            }
            catch (Exception ep)
            {
                MessageBox.Show(ep.Message + "\n Make sure your disk is not write-protected.",
                    "Error saving data",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Parses a string into an IPv4 address.
        /// </summary>
        /// <param name="text">The string to parse.</param>
        /// <param name="defaultIP">A default value to return if the string could not be parsed (or if the corresponding IP is IPv6).</param>
        /// <returns>Returns the parsed IP, else the default value.</returns>
        private IPAddress ParseIPAddress(string text, System.Net.IPAddress defaultIP)
        {
            // Seeded with the default, but TryParse writes its out value in every case, so the
            // null check below supplies the fallback.
            System.Net.IPAddress a = defaultIP;
            System.Net.IPAddress.TryParse(text, out a);
            // A failed parse leaves null, for example "abc", which is replaced by the default.
            if (a == null) a = defaultIP;
            if (a.AddressFamily == AddressFamily.InterNetwork) return a;
            else return defaultIP;
        }

        #region GUI Updates

        /// <summary>
        /// Adds a relayed packet to the packet view; called from the capture and client events, and
        /// re-posted to the UI thread when needed.
        /// </summary>
        public void addPacketToGui(UdpIp4Packet item)
        {
            // If it's on the correct thread, do the change, else start it on the right thread.
            if (listBoxPacketsList.Dispatcher.Thread == Thread.CurrentThread)
            {
                listBoxPacketsList.Items.Add(item);
                // With the checkbox set, the newest packet is selected, which also shows its
                // details through the selection handler.
                if (checkBoxSelectLatestPacket.IsChecked == true) listBoxPacketsList.SelectedIndex = listBoxPacketsList.Items.Count - 1;
            }
            else listBoxPacketsList.Dispatcher.BeginInvoke(new AddPacketToGuiDelegate(addPacketToGui), item);
        }

        private void listBoxPacketsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows the selected packet's own detail text.
            textBoxPacketInformation.Text = (listBoxPacketsList.SelectedItem as UdpIp4Packet).GetDetails();
        }

        #endregion

        #region Delegates

        /// <summary>
        /// Typed delegates for the BeginInvoke calls above; each must match the parameters of the
        /// method it re-posts.
        /// </summary>
        private delegate void AddressDelegate(IPAddress newAddress);
        private delegate void PrintDelegate(string s);
        private delegate void NameChangeDelegate(string old, string newName);
        private delegate void AddRemoveUserDelegate(string user);
        private delegate void ChangeGuiConnectionStateDelegate(bool connected);
        private delegate void AddPacketToGuiDelegate(UdpIp4Packet item);

        #endregion

        private void buttonRefreshPortForwardingInformation_Click(object sender, RoutedEventArgs e)
        {
            refreshPortInfo();
        }

        private void textBoxFilterPortForwardingInformation_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                refreshPortInfo();
            }
        }

        /// <summary>
        /// The refresh button's enabled state is the only in-progress flag: it is cleared here and
        /// set again in portInformation_OnFilteredListeningPortsApplicationsDone.
        /// </summary>
        private void refreshPortInfo()
        {
            // Both the button and the Return key come through here, so a second request during a
            // running refresh is ignored.
            if (!buttonRefreshPortForwardingInformation.IsEnabled) return;

            buttonRefreshPortForwardingInformation.IsEnabled = false;
            // The filter box text is passed to the handler, which fills FilteredListeningPorts and
            // raises the Done events.
            portInformation.Refresh(textBoxFilterPortForwardingInformation.Text);
        }

        private void listViewPorts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            addPortMapping();
        }

        private void buttonAddPortmapping_Click(object sender, RoutedEventArgs e)
        {
            addPortMapping();
        }

        /// <summary>
        /// Adds or removes a UPnP mapping for the selected port, depending on whether it is already
        /// forwarded, then refreshes the list to show the new state.
        /// </summary>
        private void addPortMapping()
        {
            PortInformation item = listViewPorts.SelectedItem as PortInformation;
            if (item == null) return;

            // Only IPv4 TCP and UDP ports can be mapped; any other protocol is left alone.
            if (item.Protocol == PortInformation.ProtocolType.TcpIp4 || item.Protocol == PortInformation.ProtocolType.UdpIp4)
            {
                // Disabled until the next selection change in the list sets it again.
                buttonAddPortmapping.IsEnabled = false;
                // The forwarded state is compared with the text "yes", the same value the list
                // selection handler checks.
                if (item.IsPortForwarded != "yes")
                {
                    // The protocol string passed to UPnP is "TCP" or "UDP", taken from the item's
                    // protocol.
                    upnp.Forward(item.IPEndpoint.Port, item.Protocol == PortInformation.ProtocolType.TcpIp4 ? "TCP" : "UDP");
                }
                else
                {
                    upnp.RemoveForward(item.IPEndpoint.Port, item.Protocol == PortInformation.ProtocolType.TcpIp4 ? "TCP" : "UDP");
                }
                // If a refresh is already running, this call returns at once and the list shows
                // the new state after a later refresh.
                refreshPortInfo();
            }
        }

        /// <summary>
        /// Sets the mapping button's text and enabled state for the selected port; without UPnP
        /// support the button is left as it is.
        /// </summary>
        private void listViewPorts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!upnp.IsSupported) return;

            if (listViewPorts.SelectedIndex == -1)
            {
                buttonAddPortmapping.IsEnabled = false;
            }
            else
            {
                PortInformation item = listViewPorts.SelectedItem as PortInformation;
                // Mapping is offered only for IPv4 TCP and UDP entries.
                buttonAddPortmapping.IsEnabled = item.Protocol == PortInformation.ProtocolType.TcpIp4 || item.Protocol == PortInformation.ProtocolType.UdpIp4;
                if (item.IsPortForwarded == "yes")
                {
                    buttonAddPortmapping.Content = "Remove Portmapping";
                }
                else
                {
                    buttonAddPortmapping.Content = "Add Portmapping";
                }
            }
        }

        /// <summary>
        /// Enables the address box with the checkbox; the set button also needs text that parses to
        /// an IPv4 address.
        /// </summary>
        private void checkBoxUseCustomIPAddress_Checked(object sender, RoutedEventArgs e)
        {
            textBoxCustomIPAddress.IsEnabled = checkBoxUseCustomIPAddress.IsChecked == true;
            buttonSetCustomIPAddress.IsEnabled = !ParseIPAddress(textBoxCustomIPAddress.Text, IPAddress.Broadcast).Equals(IPAddress.Broadcast) && checkBoxUseCustomIPAddress.IsChecked == true;
        }

        private void textBoxCustomIPAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same rule as the checkbox handler, without looking at the checkbox state.
            buttonSetCustomIPAddress.IsEnabled = !ParseIPAddress(textBoxCustomIPAddress.Text, IPAddress.Broadcast).Equals(IPAddress.Broadcast);
        }

        private void textBoxBroadcastAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            buttonSetBroadcastAddress.IsEnabled = !ParseIPAddress(textBoxBroadcastAddress.Text, IPAddress.Any).Equals(IPAddress.Any);
        }

        private void buttonSetCustomIPAddress_Click(object sender, RoutedEventArgs e)
        {
            client.SendCustomIPAddress(ParseIPAddress(textBoxCustomIPAddress.Text, IPAddress.Any));
        }

        /// <summary>
        /// Sends the broadcast address to the server and applies it to local capture; text that is
        /// not IPv4 becomes 255.255.255.255.
        /// </summary>
        private void buttonSetBroadcastAddress_Click(object sender, RoutedEventArgs e)
        {
            IPAddress a = ParseIPAddress(textBoxBroadcastAddress.Text, IPAddress.Broadcast);
            client.SendBroadcastAddress(a);
            localUdpHandler.BroadcastCaptureAddress = a;
        }

        private void comboBoxTunnelType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (localUdpHandler == null) return;

            // Each choice sets the whole filter: none, broadcasts, broadcasts with replies, or
            // those plus all other UDP; only one item is selected, so one assignment takes effect.
            if (comboBoxItemNoTunnel.IsSelected) localUdpHandler.CaptureFilter = LocalUdpHandler.CaptureFilterElements.None;
            if (comboBoxItemTunnelBroadcastOnly.IsSelected) localUdpHandler.CaptureFilter = LocalUdpHandler.CaptureFilterElements.Broadcast;
            if (comboBoxItemTunnelBroadcastAndReplies.IsSelected) localUdpHandler.CaptureFilter = LocalUdpHandler.CaptureFilterElements.Broadcast | LocalUdpHandler.CaptureFilterElements.Replies;
            if (comboBoxItemTunnelAllUDP.IsSelected) localUdpHandler.CaptureFilter = LocalUdpHandler.CaptureFilterElements.Broadcast | LocalUdpHandler.CaptureFilterElements.Replies | LocalUdpHandler.CaptureFilterElements.Other;
        }
    }
}

/*
 * Upgrades a controller's firmware over a serial port from a WPF window. Start first connects: it
 * finds the FTDI port, opens it at 9600 baud, probes for boot mode at three rates, reads the boot
 * info and moves both ends to a faster rate. It then loads a chosen .mot or .emot file, decrypting
 * .emot first and checking the file against the boot's processor codes. UpdateFirmware uploads it
 * in the background, and its progress events update the window; the final event disconnects. The
 * static port, the Device record and the connect button's caption make up the shared connection
 * state. The prepare button writes a short header summary file without connecting.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO.Ports;
using System.Threading;
using SCipStandard;
using FirmwareUpgrade;


namespace WpfApplication3
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region parameters
        /// <summary>
        /// Static, so every window, the boot object below and each UpdateFirmware built here share
        /// this one port; rate, timeout and name changes made anywhere apply to all of them.
        /// </summary>
        private static SerialPort myPort = new SerialPort();
        /// <summary>
        /// Created once over the shared port, so it follows every baud rate change made on myPort.
        /// </summary>
        private SCipBootClass boot = new SCipBootClass(myPort);
        /// <summary>
        /// Set only after boot mode is found and cleared on disconnect, so code that reads bootRev
        /// or the processor codes must run while connected.
        /// </summary>
        private SCipStandard.ConnectedDevice Device;
        private string[] friendlyPortNames = null;
        private string[] useablePortNames = null;
        /// <summary>
        /// Start goes on only when this is true after its connect attempt; every disconnect and
        /// failed probe resets it.
        /// </summary>
        private bool deviceInBootFound = false;
        private const int DEVICE_ID = 0;
        public delegate void UpdateProgressDelegate(int newValue);
        private DateTime ticker;

        private delegate void UpdateProgressBarDelegate(System.Windows.DependencyProperty dp, Object value);              // used for progress bar
        #endregion

        #region main
        /// <summary>
        /// The connect button and port list are hidden here; Start drives the connection by calling
        /// connectButton_Click itself.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            statusLabel.Text = "Status: Ready";
            connectButton.Visibility = Visibility.Hidden;
            serialPortComboBox.Visibility = Visibility.Hidden;
            deviceInBootFound = false;
        }
        #endregion
        #region events
        private void TriggerMoveWindow(Object sender, System.Windows.Input.MouseEventArgs e)
        {
            // DragMove throws unless the left button is down, so the drag starts only on a press.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                    // Restoring first and then placing the window keeps the cursor at the same
                    // fraction across it: with the cursor reading 960 on a 1920-px screen and an
                    // 800-px restored width, perc is 0.5 and Left becomes 960 - 400 = 560.
                    double perc = (this.PointToScreen(e.GetPosition(this)).X / SystemParameters.PrimaryScreenWidth);
                    Top = 0;
                    Left = e.GetPosition(this).X - (perc * Width);
                }
                DragMove();
            }
        }

        private void TriggerClose(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void TriggerMinimize(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        #endregion
        #region communication
        /// <summary>
        /// Connects, loads a firmware file and starts the upload; on any failure before the upload
        /// starts it closes the connection again.
        /// </summary>
        private void startButton_Click(object sender, RoutedEventArgs e)
        {
            // connectButton_Click toggles on the button caption: with the port closed it connects,
            // but if a connection is already open this call closes it and Start returns at the
            // next line.
            connectButton_Click(null, null);
            if (deviceInBootFound == false) return;
            if (Device.bootConnected == false)
            {
                System.Windows.MessageBox.Show("Error: Must be connected to a device in Boot Mode!");
                connectButton_Click(null, null);
                return;
            }
            // The file must be loaded after connecting, because its processor codes are checked
            // against the ones the boot reported.
            MotResponce loadResult = LoadMotFile();
            

            switch (loadResult)
            {
                
                case MotResponce.OK:
                    break;
                case MotResponce.ERROR:
                    System.Windows.MessageBox.Show("Error: Could not load mot file");
                    connectButton_Click(null, null);
                    return;
                // USER means the file dialog was cancelled; the connection is closed with no
                // message, so the next Start connects afresh.
                case MotResponce.USER:                 
                    connectButton_Click(null, null);
                    return;
            }


            // A new instance can upload what LoadMotFile loaded through another instance because
            // UpdateFirmware keeps the image in a static field.
            UpdateFirmware updater = new UpdateFirmware(MainWindow.myPort);
            updater.ProgressUpdated += new UpdateFirmware.ProgressUpdatedEventHandler(updater_ProgressUpdated);
            // bootRev picks the row size: 1.1.0 and 1.2.0 write 256-byte rows, every other
            // revision 64-byte rows. ERROR means no image is loaded or an upload is already
            // running.
            if (updater.UploadToDevice(Device.bootRev) == Responce.ACK)
            {
                statusLabel.Text = "Status: Uploading Firmware - Please Wait";
                // Start stays disabled until the final progress event disconnects, since the
                // disconnect branch enables it again.
                startButton.IsEnabled = false;
            }
            else
            {
                System.Windows.MessageBox.Show("Error: Could not start firmware upload.");
            }  
            
        }

        /// <summary>
        /// Opens the FTDI port and brings the controller into a boot connection, or closes an open
        /// one; the caption says which state holds.
        /// </summary>
        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
                     
            // The caption is the only connected flag, so HideSerialControl and ShowSerialControl
            // must change together with the port's state.
            if ((string)connectButton.Content == "Disconnect") 
            { 
                ShowSerialControl();               
                myPort.Close();
                Device = null;
                connectedLabel.Text = "";
                statusLabel.Text = "Status: Connect To Product";
                startButton.IsEnabled = true;
                deviceInBootFound = false;
            }
            else
            {
                string ret = FindComDevice();
                if (ret == "")
                {
                    System.Windows.MessageBox.Show("Error: No Communication Device Found");
                    return;
                }

                // The FTDI search decides the port, replacing any name picked in the port list.
                myPort.PortName = ret;
                HideSerialControl();               
                // Probing starts at 9600; LookForBootMode tries the faster rates only after that.
                myPort.BaudRate = 9600;
                try { myPort.Open(); }
                catch (Exception ex)
                {
                    ShowSerialControl();
                    System.Windows.MessageBox.Show("Error: Could not open " + ret + ": " + ex.Message);
                    return;
                }
                if (LookForBootMode() == true)
                {
                    
                    Device = new SCipStandard.ConnectedDevice();
                    if (connectToBoot() == false)
                    {
                        // Closes the port through the Disconnect branch, as a failed load does.
                        connectButton_Click(null, null);
                        // Set after the disconnect call, because the disconnect branch writes its
                        // own status text that would otherwise replace this one.
                        statusLabel.Text = "Error: Boot Mode Not Acknowledged";
                        return;
                    }
                    statusLabel.Text = "Status: Ready";
                    startButton.IsEnabled = true;
                    // Raises the 200 ms probing timeout to 1500 ms for the slower upload commands.
                    myPort.ReadTimeout = 1500;
                    deviceInBootFound = true;
                }
                else
                {
                    myPort.Close();
                    ShowSerialControl();               
                    Device = null;
                    connectedLabel.Text = "";
                    deviceInBootFound = false;
                }               
            }

        }
        #endregion
        #region cip
        /// <summary>
        /// Probes the controller at each rate in turn and leaves the port at the rate that
        /// answered: p steps through a normal handshake at 9600, then boot handshakes at 9600,
        /// 112000 and 57600; p = 0 ends the loop.
        /// </summary>
        private bool LookForBootMode()
        {
            
            int p = 1;
            
            SCipStandard.SCipMain main = new SCipStandard.SCipMain(myPort);

            myPort.ReadTimeout = 200;
            do
            {
                switch (p)
                {
                    case 1:

                        // A normal handshake that answers ACK means the controller is running its
                        // application and not its boot, so the search stops at once.
                        if (main.Handshake() == Responce.ACK) { statusLabel.Text = "Error: Product not in BOOT Mode"; return false; }
                        p++;
                        break;
                    case 2:
                        if (boot.Handshake() == Responce.ACK) { p = 0; return true; }
                        p++;
                        break;
                    case 3:
                        // The 50 ms pause lets the port settle at the new rate before the
                        // handshake is sent.
                        myPort.BaudRate = 112000;
                        Thread.Sleep(50);
                        if (boot.Handshake() == Responce.ACK) { p = 0; return true; }
                        // A failed rate goes back to 9600, so after every failed step the port is
                        // left as it was.
                        myPort.BaudRate = 9600;
                        p++;
                        break;
                    case 4:
                        myPort.BaudRate = 57600;
                        Thread.Sleep(50);
                        if (boot.Handshake() == Responce.ACK) { p = 0; return true; }
                        myPort.BaudRate = 9600;
                        p = 0;
                        break;
                }
            } while (p > 0);

            // Reached only after all four steps failed, with the port back at 9600.
            statusLabel.Text = "Status: No Product Found";
            myPort.ReadTimeout = 1500;
            return (false);
        }

        private void HideSerialControl()
        {
            connectButton.Content = "Disconnect";
            serialPortComboBox.IsEnabled = false;           
        }

        private void ShowSerialControl()
        {
            
            connectButton.Content = "Connect";
            serialPortComboBox.IsEnabled = true;          
        }

        /// <summary>
        /// Refills the list each time it opens, skipping empty names.
        /// </summary>
        private void serialPortComboBox_DropDownOpened(object sender, EventArgs e)
        {
            this.serialPortComboBox.Items.Clear();
            friendlyPortNames = DevInfo.DeviceInfo.ParseFriendlyPorts();
            foreach (string s in friendlyPortNames)
            {
                if (s != "")
                this.serialPortComboBox.Items.Add(s);
            }
        }

        /// <summary>
        /// Any selection closes the port; the name is taken by the selected position from a freshly
        /// read port list, and an empty entry leaves the old name in place.
        /// </summary>
        private void serialPortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (myPort.IsOpen) myPort.Close();
            useablePortNames = DevInfo.DeviceInfo.ParsePorts();
            if (serialPortComboBox.SelectedIndex < 0) return;
            if (useablePortNames[serialPortComboBox.SelectedIndex] != "")
            {
                myPort.PortName = useablePortNames[serialPortComboBox.SelectedIndex];                
            }
            
        }

        /// <summary>
        /// Returns the FTDI device's port name, or "" when none is found, which connectButton_Click
        /// takes as no device.
        /// </summary>
        private string FindComDevice()
        {
            DeviceLocator.FTDIFinder finder = new DeviceLocator.FTDIFinder();
            string portName;

            if (finder.FindDevice(out portName) == DeviceLocator.FTDIFinder.STATUS.DEVICE_FOUND)
            {
                return (portName);
            }
            else
            {
                return ("");

            }
        }

        /// <summary>
        /// Completes the boot connection: handshakes, reads the boot info into Device, then moves
        /// the device and the port to the rate for its boot revision. False means the port is still
        /// open and the caller must close it.
        /// </summary>
        private bool connectToBoot()
        {
            
            Responce r = boot.Handshake();
            if (r != Responce.ACK) return (false);
            byte[] data;
            // Fewer than six bytes of info counts as a failure, the same as a NAK.
            if ((boot.GetInfo(out data) == Responce.ACK) && (data.Length >= 6))
            {
                Device.ConnectBootDevice(ref data);
                connectedLabel.Text = "Connected: " + Device.productBootTypeString + " BOOT MODE";
                if ((Device.bootRev == "1.1.0") || (Device.bootRev == "1.2.0"))
                {
                    // The device is told the new rate while the port still runs at the old one, so
                    // its answer can be read; only then does the port switch, with 50 ms to
                    // settle.
                    if (boot.SetBaudRate(SCipBootClass.BAUD_RATES.BAUD_115000) != Responce.ACK) return (false);
                    myPort.BaudRate = 112000;
                    Thread.Sleep(50);
                    if (r != Responce.ACK) return (false);
                    return (true);
                }
                else
                {
                    if (boot.SetBaudRate(SCipBootClass.BAUD_RATES.BAUD_57600) != Responce.ACK) return (false);
                    myPort.BaudRate = 57600;
                    Thread.Sleep(50);
                    if (r != Responce.ACK) return (false);
                    return (true);
                }
            }
            return (false);
        }

        /// <summary>
        /// OK loaded, ERROR failed to decrypt or load, USER cancelled the dialog.
        /// </summary>
        private enum MotResponce { OK, ERROR, USER };

        /// <summary>
        /// Asks for a firmware file and loads its image for the later upload; the finally block
        /// disposes the decrypter on every path, including the early return on a decrypt failure.
        /// </summary>
        private MotResponce LoadMotFile()
        {
            // create file dialogue
            Microsoft.Win32.OpenFileDialog openFileDlg = new Microsoft.Win32.OpenFileDialog();
            FirmwareUpgrade.UpdateFirmware updater;
            // Used only for loading; the image it loads stays with the class, not with this
            // instance.
            updater = new UpdateFirmware(MainWindow.myPort);
            openFileDlg.Title = "Select Firmware To Load";
            openFileDlg.Filter = "Firmware Files (*.mot) | *.mot|Encrypted Files (*.emot) | *emot";
            openFileDlg.FilterIndex = 1;
            openFileDlg.RestoreDirectory = true;
            FirmwareUpgrade.UpdateFirmware.Status status;

            if (openFileDlg.ShowDialog() == true)
            {
                // we need to decrypt first
                string extension = System.IO.Path.GetExtension(openFileDlg.FileName);
                core.Secure mySecure = new core.Secure();
                try
                {
                    // The extension test ignores case, so a file named ".EMOT" is decrypted too.
                    if (string.Equals(extension, ".emot", StringComparison.OrdinalIgnoreCase))
                    {
                    // need to decrypt
                        try
                        {
                            mySecure.DecryptData(openFileDlg.FileName);
                            // When decryption reports a location, that file is loaded in place of
                            // the chosen one; otherwise the chosen name is used.
                            if ((mySecure.location != null) && (mySecure.location != ""))
                            {
                                openFileDlg.FileName = mySecure.location;
                            }
                        }
                        catch
                        {
                            return (MotResponce.ERROR);
                        }


                    }
                    try
                    {
                        // Any exception while reading, such as an unreadable file, is turned into
                        // ERROR_IN_FILE, so the caller sees a load error.
                        status = updater.LoadMotFile(openFileDlg.FileName, Device.bootProcType, Device.bootProcMan);
                    }
                    catch
                    {
                        status = UpdateFirmware.Status.ERROR_IN_FILE;
                    }
                   
                }
                finally
                {
                    mySecure.Dispose();
                }
                switch (status)
                {
                    case UpdateFirmware.Status.LOAD_OK:
                        return (MotResponce.OK);
                    case UpdateFirmware.Status.ERROR_IN_HEADER:
                        return (MotResponce.ERROR);
                    case UpdateFirmware.Status.ERROR_IN_FILE:
                        return (MotResponce.ERROR);
                }
            }
            // Reached only when the dialog returns no file.
            return (MotResponce.USER);
        }

        /// <summary>
        /// Passes each progress value to the UI, and on a negative value, -1 done or -2 failed,
        /// first ends the connection.
        /// </summary>
        private void updater_ProgressUpdated(object sender, int newNumber)
        {
            UpdateFirmware uf = sender as UpdateFirmware;
            // Reads the ticker and not newNumber, though both hold the same value when the event
            // is raised.
            if (uf.ProgressTicker<0)
            {
                // A new delegate over the same method and target matches the one added in
                // startButton_Click, so this removes it and a later upload adds just one handler.
                uf.ProgressUpdated -= new UpdateFirmware.ProgressUpdatedEventHandler(updater_ProgressUpdated);
                this.Dispatcher.Invoke(new Action(() => connectButton_Click(null, null)));
            }
            UpdateProgressDelegate updatePbDelegate = new UpdateProgressDelegate(updateProgressMethod);
            // Invoke marshals the disconnect above and the value to the UI thread, since the event
            // may be raised from another thread.
            this.Dispatcher.Invoke(updatePbDelegate, new Object[] { newNumber });
        }

        /// <summary>
        /// The disconnect above runs first and writes its own status, so this final text is the one
        /// that stays.
        /// </summary>
        private void updateProgressMethod(int newValue)
        {
            switch (newValue)
            {
                case -1:
                    statusLabel.Text = "Status: Upload Complete!";
                    progressBar1.Value = 0;
                    break;
                // The bar is left at the last percent reached, unlike -1, which clears it.
                case -2:
                    statusLabel.Text = "Status: Upload Error";
                    break;
                default:
                    statusLabel.Text = "Status: Uploading " + newValue.ToString() + "%";
                    progressBar1.Value = newValue;
                    break;                

            }
        }

        #endregion

        /// <summary>
        /// Builds a summary file from a firmware file's header alone, with no connection needed, so
        /// the updater is built without a port.
        /// </summary>
        private void prepareFileButton_Click(object sender, RoutedEventArgs e)
        {
            FirmwareUpgrade.UpdateFirmware updater = new UpdateFirmware();
            
            Microsoft.Win32.OpenFileDialog openFileDlg = new Microsoft.Win32.OpenFileDialog();
            openFileDlg.Title = "Select Firmware To Load";
            openFileDlg.Filter = "Firmware Files (*.mot;*.emot) | *.mot; *emot";          
            openFileDlg.RestoreDirectory = true;
            FirmwareUpgrade.UpdateFirmware.Status status;
            
            if (openFileDlg.ShowDialog() == true)
            {
                // shot a save as
                Microsoft.Win32.SaveFileDialog saveFileDlg = new Microsoft.Win32.SaveFileDialog();
                saveFileDlg.Title = "Select Location For Upload Stick File";
                saveFileDlg.Filter = "Update Stick Files (*.cmf) | *.cmf";
                saveFileDlg.FilterIndex = 1;
                saveFileDlg.RestoreDirectory = true;
                // The default save name; the filter supplies the .cmf extension.
                saveFileDlg.FileName = "UDS";

                if ((saveFileDlg.ShowDialog() == true) && (saveFileDlg.FileName!=""))
                {
                    // we need to decrypt first
                    string extension = System.IO.Path.GetExtension(openFileDlg.FileName);
                    byte product= 0;
                    byte customer= 0;
                    string model= "";
                    string version= "";
                    core.Secure mySecure = new core.Secure();
                    try
                    {
                        if (string.Equals(extension, ".emot", StringComparison.OrdinalIgnoreCase))
                        {
                            // need to decrypt
                            try
                            {
                                mySecure.DecryptData(openFileDlg.FileName);
                                if ((mySecure.location != null) && (mySecure.location != ""))
                                {
                                    openFileDlg.FileName = mySecure.location;
                                }
                            }
                            catch
                            {
                                System.Windows.MessageBox.Show("Error decrypting file");
                                return;
                            }


                        }
                        try
                        {
                            // The header overload reads only the file's first record, so a file
                            // with bad data records still passes here.
                            status = updater.LoadMotFile(openFileDlg.FileName, ref product, ref customer, ref model, ref version);
                        }
                        catch
                        {
                            status = UpdateFirmware.Status.ERROR_IN_FILE;
                        }

                    }

                    finally
                    {
                        mySecure.Dispose();
                    }

                    if (status != UpdateFirmware.Status.LOAD_OK)
                    {
                        System.Windows.MessageBox.Show("Error: Could not read the firmware file header");
                        return;
                    }

                    // create new temp file
                    string NewFileText;

                    // The text goes to a temp file first and is then copied over the chosen file,
                    // replacing any file already there.
                    string FileName = System.IO.Path.GetTempFileName();
                    // Four CRLF lines: model, version, then the codes as two upper-case hex
                    // digits, so customer 10 and product 3 give <Customer:0A> and <Product:03>.
                    NewFileText = model + "\r\n" + version + "\r\n";
                    NewFileText = NewFileText + "<Customer:" + customer.ToString("X2")+">\r\n";
                    NewFileText = NewFileText + "<Product:" + product.ToString("X2") + ">\r\n";
                    updater.WriteToFile(FileName, NewFileText);


                    System.IO.File.Copy(FileName, saveFileDlg.FileName, true);
                    System.IO.File.Delete(FileName);
                    System.Windows.MessageBox.Show("All Done");
                    
                    
                }

            }
        }

        
    }
}

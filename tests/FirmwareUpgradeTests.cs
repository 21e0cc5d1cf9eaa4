/*
 * Drives firmware upgrades end to end against a BootController behind a pseudo-terminal serial
 * line, using S-record files built from the fixed Image table into temp files that Dispose
 * deletes. Connect creates the device and opens the host port, MotFile writes the file, and one
 * UpdateFirmware instance loads it while a second one uploads it, since the loaded image is
 * shared. Upload installs OrderedContext, starts the upload and waits for a negative progress
 * event, which ends each run: -1 after success, -2 after a refused write. The checks then read the
 * controller's Flash, boot flag and baud code directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using FirmwareUpgrade;
using SCipStandard;
using ScipDevice;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One class, so the tests that share UpdateFirmware's loaded image run one after another
    /// </summary>
    public class FirmwareUpgradeTests : IDisposable
    {
        /// <summary>
        /// These must agree with the &lt;ProcMan:01&gt; and &lt;ProcType:12&gt; tags in Header;
        /// HeaderAndRecordErrors changes either side to get ERROR_IN_HEADER.
        /// </summary>
        const byte ProcMan = 0x01, ProcType = 0x12;
        const string Header = "<Model:TM-200><Version:2.4.1><Customer:0A><Product:3C><ProcMan:01><ProcType:12>";
        /// <summary>
        /// A sparse image that maps address to byte; any address below the boot area that is
        /// missing here must read 0xFF after an upload.
        /// </summary>
        static readonly Dictionary<int, byte> Image = new Dictionary<int, byte>();

        SerialDevice device;
        SerialPort port;
        readonly List<string> files = new List<string>();

        static FirmwareUpgradeTests()
        {
            // 0x58 = 88 bytes make rows 0 to 5 in MotFile, the last holding 8 bytes; a * 7 wraps
            // in the cast, so a = 37 gives 259 & 0xFF = 3.
            for (int a = 0; a < 0x58; a++) Image[a] = (byte)(a * 7);
            // This is row 0x80, at address 0x800 or above, so MotFile writes it as an S2 record
            // with a three-byte address.
            for (int a = 0x800; a < 0x810; a++) Image[a] = (byte)a;
        }

        public void Dispose()
        {
            // The host port is closed before the device line; the null checks cover tests that
            // never call Connect.
            port?.Close();
            device?.Dispose();
            foreach (string file in files) File.Delete(file);
        }

        BootController Connect(string rev)
        {
            // Each call replaces device and port, so a test connects only once; Dispose releases
            // only the last pair.
            device = new SerialDevice(new BootController(rev, ProcMan, ProcType, "TANK MONITOR"));
            port = new SerialPort(device.PortName, 9600) { ReadTimeout = 1000 };
            port.Open();
            return (BootController)device.Controller;
        }

        /// <summary>
        /// Builds one S-record line: the count byte (address bytes + data + 1 checksum byte), the
        /// address high byte first, the data, then the one's complement of the low byte of the sum.
        /// Example: Record(9, 0, 2, {}) sums 3 + 0 + 0 = 3 and gives S9030000FC.
        /// </summary>
        static string Record(int type, int address, int addressLength, byte[] data)
        {
            List<byte> bytes = new List<byte> { (byte)(addressLength + data.Length + 1) };
            for (int i = addressLength - 1; i >= 0; i--) bytes.Add((byte)(address >> (8 * i)));
            bytes.AddRange(data);
            bytes.Add((byte)(0xFF - bytes.Aggregate(0, (s, b) => s + b)));
            return "S" + type + Convert.ToHexString(bytes.ToArray());
        }

        /// <summary>
        /// The header, then Image in S1 records of 16 bytes, except S2 records from 0x800, then S9
        /// </summary>
        string MotFile(string header = Header, Dictionary<int, byte> image = null)
        {
            List<string> lines = new List<string>();
            // header: null leaves out the S0 record entirely, which HeaderAndRecordErrors relies
            // on.
            if (header != null) lines.Add(Record(0, 0, 2, Encoding.ASCII.GetBytes(header)));
            // Rows follow the dictionary's enumeration order; keys below 0x80 (addresses below
            // 0x800) become S1 records with two address bytes, and the rest become S2 records with
            // three.
            foreach (var row in (image ?? Image).GroupBy(p => p.Key / 16))
                lines.Add(Record(row.Key < 0x80 ? 1 : 2, row.Key * 16, row.Key < 0x80 ? 2 : 3, row.Select(p => p.Value).ToArray()));
            lines.Add(Record(9, 0, 2, new byte[0]));
            // GetTempFileName creates the file, and registering it in files lets Dispose delete
            // it.
            string file = Path.GetTempFileName();
            files.Add(file);
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// Posts run in order on one thread, as on the window's dispatcher
        /// </summary>
        class OrderedContext : SynchronizationContext
        {
            readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
            public OrderedContext()
            {
                // A single background consumer drains the queue, so posted callbacks run one at a
                // time in the order they were posted; as a background thread it does not keep the
                // process alive.
                new Thread(() => { foreach (Action a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
            }
            /// <summary>
            /// Only Post is overridden; Send keeps the base behaviour of running the callback on
            /// the calling thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { queue.Add(() => d(state)); }
        }

        /// <summary>
        /// Starts the upload as startButton_Click does and gives every progress event
        /// </summary>
        List<int> Upload(UpdateFirmware updater, string rev, Action whileRunning = null)
        {
            List<int> events = new List<int>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            // A negative value marks the end of the run and releases the wait below.
            updater.ProgressUpdated += (sender, n) => { events.Add(n); if (n < 0) done.Set(); };
            SynchronizationContext before = SynchronizationContext.Current;
            // The context is set only around UploadToDevice and whileRunning, then restored in
            // finally, so the test thread's context is unchanged whatever the asserts do.
            SynchronizationContext.SetSynchronizationContext(new OrderedContext());
            try
            {
                // ACK here only starts the upload, and completion arrives through ProgressUpdated;
                // so whileRunning can act while the upload may still be running.
                Assert.Equal(Responce.ACK, updater.UploadToDevice(rev));
                whileRunning?.Invoke();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(before);
            }
            // A run that never posts a negative event fails after 20 seconds instead of hanging.
            Assert.True(done.Wait(20000));
            return events;
        }

        void AssertFlashHoldsImage(BootController controller)
        {
            // Every address below the boot area must hold Image's byte where there is one, and
            // 0xFF elsewhere.
            for (int a = 0; a < BootController.BootAreaStart; a++)
                Assert.Equal(Image.TryGetValue(a, out byte b) ? b : (byte)0xFF, controller.Flash[a]);
        }

        [Fact]
        public void ConnectInBootMode()
        {
            BootController controller = Connect("1.2.0");
            // Shortened because the main-protocol handshake below is expected to get no ACK from
            // the controller in boot mode.
            port.ReadTimeout = 200;
            Assert.NotEqual(Responce.ACK, new SCipMain(port).Handshake());
            SCipBootClass boot = new SCipBootClass(port);
            Assert.Equal(Responce.ACK, boot.Handshake());

            byte[] data;
            Assert.Equal(Responce.ACK, boot.GetInfo(out data));
            ConnectedDevice connected = new ConnectedDevice();
            // Parses the GetInfo bytes into the boot fields checked below: revision, ProcMan,
            // ProcType and the product text given to BootController.
            connected.ConnectBootDevice(ref data);
            Assert.True(connected.bootConnected);
            Assert.Equal("1.2.0", connected.bootRev);
            Assert.Equal(ProcMan, connected.bootProcMan);
            Assert.Equal(ProcType, connected.bootProcType);
            Assert.Equal("TANK MONITOR", connected.productBootTypeString);

            // The controller stores BAUD_115000 as code 4; SerialTests shows 57600 stored as code
            // 3.
            Assert.Equal(Responce.ACK, boot.SetBaudRate(SCipBootClass.BAUD_RATES.BAUD_115000));
            Assert.Equal(4, controller.BaudCode);
        }

        [Theory]
        [InlineData("1.0.3", 3)]
        [InlineData("1.2.0", 2)]
        public void UploadWritesTheFile(string rev, int rows)
        {
            BootController controller = Connect(rev);
            // A throwaway instance loads the file; the fresh updater below still uploads it
            // because the loaded image is shared.
            Assert.Equal(UpdateFirmware.Status.LOAD_OK, new UpdateFirmware(port).LoadMotFile(MotFile(), ProcType, ProcMan));
            UpdateFirmware updater = new UpdateFirmware(port);
            List<int> events = Upload(updater, rev);

            // The expected events are r * 100 / rows for r = 1..rows, then -1: rows 3 gives 33,
            // 66, 100, -1, and rows 2 gives 50, 100, -1.
            Assert.Equal(Enumerable.Range(1, rows).Select(r => r * 100 / rows).Append(-1), events);
            Assert.Equal(-1, updater.ProgressTicker);
            AssertFlashHoldsImage(controller);
            // After a successful upload the controller has left boot mode.
            Assert.False(controller.InBoot);
        }

        [Fact]
        public void EncryptedFileLoadsTheSameImage()
        {
            BootController controller = Connect("1.2.0");
            string emot = Path.GetTempFileName();
            files.Add(emot);
            core.Secure secure = new core.Secure();
            secure.EncryptData(MotFile(), emot);
            try
            {
                // DecryptData writes the plain file at secure.location, and Dispose deletes it, so
                // LoadMotFile has to run before the finally block.
                secure.DecryptData(emot);
                Assert.Equal(UpdateFirmware.Status.LOAD_OK, new UpdateFirmware(port).LoadMotFile(secure.location, ProcType, ProcMan));
            }
            finally
            {
                secure.Dispose();
            }
            Assert.Equal(-1, Upload(new UpdateFirmware(port), "1.2.0").Last());
            AssertFlashHoldsImage(controller);
        }

        [Fact]
        public void UpdateStickFile()
        {
            UpdateFirmware updater = new UpdateFirmware();
            byte product = 0, customer = 0;
            string model = "", version = "";
            // This overload fills the four ref arguments from the header tags instead of taking
            // ProcType and ProcMan.
            Assert.Equal(UpdateFirmware.Status.LOAD_OK, updater.LoadMotFile(MotFile(), ref product, ref customer, ref model, ref version));
            Assert.Equal(("TM-200", "2.4.1", 0x0A, 0x3C), (model, version, customer, product));

            string stick = Path.GetTempFileName();
            files.Add(stick);
            // This builds four CRLF lines; customer and product go back to two upper-case hex
            // digits, so 0x0A becomes 0A.
            string text = model + "\r\n" + version + "\r\n" + "<Customer:" + ((int)customer).ToString("X2") + ">\r\n" + "<Product:" + ((int)product).ToString("X2") + ">\r\n";
            updater.WriteToFile(stick, text);
            Assert.Equal("TM-200\r\n2.4.1\r\n<Customer:0A>\r\n<Product:3C>\r\n", File.ReadAllText(stick));
        }

        [Fact]
        public void OtherBootCommands()
        {
            BootController controller = Connect("1.0.3");
            SCipBootClass boot = new SCipBootClass(port);
            byte[] data;
            Assert.Equal(Responce.ACK, boot.GetRev(out data));
            Assert.Equal(new byte[] { controller.FirmwareVersion }, data);

            int address = 0;
            // The arguments go lowest byte first: 0x10, 0x04, 0x00 reads back as 0x000410.
            Assert.Equal(Responce.ACK, boot.SetAddress(0x10, 0x04, 0x00));
            Assert.Equal(Responce.ACK, boot.ReadAddress(ref address));
            Assert.Equal(0x0410, address);

            // Block 1 is blank before the write and NAKs the blank check after it, which shows the
            // four bytes changed block 1.
            Assert.Equal(Responce.ACK, boot.BlankCheckBlock(1));
            Assert.Equal(Responce.ACK, boot.ResetBufferPtrs());
            Assert.Equal(Responce.ACK, boot.FillBuffer(new List<byte> { 1, 2, 3, 4 }, 4));
            int written = 0;
            Assert.Equal(Responce.ACK, boot.WriteBuffer(ref written));
            Assert.Equal(4, written);
            Assert.Equal(Responce.NAK, boot.BlankCheckBlock(1));

            // The expected sum treats block 1 as 1024 bytes, the four written bytes plus 1020
            // erased 0xFF bytes: 10 + 260100 = 260110, and & 0xFFFF gives 0xF80E.
            int check = 0, crc = 0, sum = (1 + 2 + 3 + 4 + 1020 * 0xFF) & 0xFFFF;
            Assert.Equal(Responce.ACK, boot.GetBlockChecksum(1, ref check, ref crc));
            // check is the one's complement of the sum and crc is its two's complement, here
            // 0x07F1 and 0x07F2.
            Assert.Equal((~sum & 0xFFFF, -sum & 0xFFFF), (check, crc));

            // After ResetDevice the controller answers the main-protocol handshake again.
            Assert.Equal(Responce.ACK, boot.ResetDevice());
            Assert.Equal(Responce.ACK, new SCipMain(port).Handshake());
        }

        [Fact]
        public void HeaderAndRecordErrors()
        {
            UpdateFirmware updater = new UpdateFirmware();
            // Each of these breaks the header: ProcType 0x13 or ProcMan 0x02 against the file's 12
            // and 01, no S0 record at all, or a header without the ProcType tag.
            Assert.Equal(UpdateFirmware.Status.ERROR_IN_HEADER, updater.LoadMotFile(MotFile(), 0x13, ProcMan));
            Assert.Equal(UpdateFirmware.Status.ERROR_IN_HEADER, updater.LoadMotFile(MotFile(), ProcType, 0x02));
            Assert.Equal(UpdateFirmware.Status.ERROR_IN_HEADER, updater.LoadMotFile(MotFile(header: null), ProcType, ProcMan));
            Assert.Equal(UpdateFirmware.Status.ERROR_IN_HEADER, updater.LoadMotFile(MotFile(Header.Replace("<ProcType:12>", "")), ProcType, ProcMan));

            string bad = MotFile();
            string[] lines = File.ReadAllLines(bad);
            // lines[2] is the data record for addresses 0x10 to 0x1F, after the S0 line and row 0;
            // its last two hex digits, the checksum, become 00.
            lines[2] = lines[2].Substring(0, lines[2].Length - 2) + "00";
            File.WriteAllLines(bad, lines);
            Assert.Equal(UpdateFirmware.Status.ERROR_IN_FILE, updater.LoadMotFile(bad, ProcType, ProcMan));
        }

        [Fact]
        public void RefusedWriteEndsTheUploadWithAnError()
        {
            BootController controller = Connect("1.2.0");
            // One byte sits in row 0x10 and one at the start of the boot area, and their rows are
            // written in that order, so the first write goes through and the second is refused.
            Dictionary<int, byte> intoBootArea = new Dictionary<int, byte> { { 0x100, 0x11 }, { BootController.BootAreaStart, 0x22 } };
            Assert.Equal(UpdateFirmware.Status.LOAD_OK, new UpdateFirmware(port).LoadMotFile(MotFile(image: intoBootArea), ProcType, ProcMan));
            UpdateFirmware updater = new UpdateFirmware(port);
            // A second UploadToDevice call made while the first upload is running must return
            // ERROR.
            List<int> events = Upload(updater, "1.2.0", () => Assert.Equal(Responce.ERROR, new UpdateFirmware(port).UploadToDevice("1.2.0")));

            // 50 comes after the first of the two rows, then -2 when the boot-area row is refused,
            // so 100 is never reached.
            Assert.Equal(new[] { 50, -2 }, events);
            Assert.Equal(-2, updater.ProgressTicker);
            // The boot-area byte stays 0, not the file's 0x22, and the controller remains in boot
            // mode.
            Assert.Equal(0, controller.Flash[BootController.BootAreaStart]);
            Assert.True(controller.InBoot);
        }
    }
}

using System.IO.Ports;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FirmwareUpgradeResources;
using SCipStandard;

namespace FirmwareUpgradeResources
{
    #region unionDef
    /// <summary>
    /// Word overlays both bytes: on a little-endian machine Byte2 is its low byte and Byte1 its
    /// high byte, so Word 0x1234 gives Byte2 0x34 and Byte1 0x12.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct byteArray
    {
        [FieldOffset(0)]
        public ushort Word;
        [FieldOffset(0)]
        public byte Byte2;
        [FieldOffset(1)]
        public byte Byte1;
    }
    #endregion
}

namespace SCipStandard
{
    #region SCIP
    public enum SCipTransportLayers { NOT_ASSIGNED, SERIAL, XBEE, NETWORK };
    /// <summary>
    /// Values are the single control bytes used on the serial line for each reply.
    /// </summary>
    public enum Responce { ACK = '\x06', ERROR = '\x15', NAK = '\x09' };
    #endregion

}


namespace FirmwareUpgrade
{
    /// <summary>
    /// Loads a firmware file of Motorola S-records (.mot) and uploads it to a controller in boot
    /// mode. The file's first record is an S0 whose text is the header:
    /// &lt;Model:text&gt;&lt;Version:text&gt;&lt;Customer:XX&gt;&lt;Product:XX&gt;&lt;ProcMan:XX&gt;&lt;ProcType:XX&gt;
    /// </summary>
    public class UpdateFirmware
    {
        #region Member Variables
        SerialPort workingPort;
        BackgroundWorker worker;
        SortedDictionary<int, byte> uploadImage;
        int progressTicker = 0;

        /// <summary>
        /// The loaded image, address to byte. Kept for the class: the window loads with one
        /// instance and uploads with another.
        /// </summary>
        static SortedDictionary<int, byte> image = null;
        static bool uploadRunning = false;

        const int BLOCK_SIZE = 1024;                                                //Flash erase block
        const int FILL_PACKET_SIZE = 128;                                           //Most bytes in one fill buffer command
        #endregion

        public enum Status { LOAD_OK, ERROR_IN_HEADER, ERROR_IN_FILE };

        public delegate void ProgressUpdatedEventHandler(object sender, int newNumber);

        /// <summary>
        /// Raised after each row with the percent done, then with -1 when the upload is done or -2 when it failed
        /// </summary>
        public event ProgressUpdatedEventHandler ProgressUpdated;

        /// <summary>
        /// Percent done, -1 once the upload is done, -2 once it failed
        /// </summary>
        public int ProgressTicker
        {
            get { return progressTicker; }
        }

        public UpdateFirmware()
        {
        }

        /// <param name="passPort">The port to the controller in boot mode. Never opened or closed here</param>
        public UpdateFirmware(SerialPort passPort)
        {
            workingPort = passPort;
        }

        #region Loading
        /// <summary>
        /// Loads the image of a firmware file made for the controller's processor
        /// </summary>
        /// <returns>LOAD_OK, ERROR_IN_HEADER when the header is missing, short or for another processor, ERROR_IN_FILE for a bad record</returns>
        public Status LoadMotFile(string file, byte procType, byte procMan)
        {
            string[] lines = File.ReadAllLines(file).Where(l => l.Trim() != "").ToArray();
            Dictionary<string, string> tags;
            Status status = ReadHeader(lines.FirstOrDefault(), out tags);
            if (status != Status.LOAD_OK) return status;
            if ((HexTag(tags, "ProcType") != procType) || (HexTag(tags, "ProcMan") != procMan)) return Status.ERROR_IN_HEADER;

            SortedDictionary<int, byte> loaded = new SortedDictionary<int, byte>();
            for (int i = 1; i < lines.Length; i++)
            {
                int type, address;
                byte[] data;
                if (!ParseRecord(lines[i], out type, out address, out data)) return Status.ERROR_IN_FILE;
                if ((type >= 1) && (type <= 3))                                     //S1, S2, S3 carry data
                {
                    for (int j = 0; j < data.Length; j++)
                        loaded[address + j] = data[j];
                }
            }
            image = loaded;
            return Status.LOAD_OK;
        }

        /// <summary>
        /// Reads only the header of a firmware file
        /// </summary>
        public Status LoadMotFile(string file, ref byte product, ref byte customer, ref string model, ref string version)
        {
            Dictionary<string, string> tags;
            Status status = ReadHeader(File.ReadLines(file).FirstOrDefault(l => l.Trim() != ""), out tags);
            if (status != Status.LOAD_OK) return status;
            product = HexTag(tags, "Product");
            customer = HexTag(tags, "Customer");
            model = tags["Model"];
            version = tags["Version"];
            return Status.LOAD_OK;
        }

        private static Status ReadHeader(string line, out Dictionary<string, string> tags)
        {
            tags = new Dictionary<string, string>();
            int type, address;
            byte[] data;
            if (line == null) return Status.ERROR_IN_HEADER;
            if (!ParseRecord(line, out type, out address, out data)) return Status.ERROR_IN_FILE;
            if (type != 0) return Status.ERROR_IN_HEADER;
            foreach (Match tag in Regex.Matches(Encoding.ASCII.GetString(data), "<(\\w+):([^>]*)>"))
                tags[tag.Groups[1].Value] = tag.Groups[2].Value;
            foreach (string name in new[] { "Model", "Version" })
                if (!tags.ContainsKey(name)) return Status.ERROR_IN_HEADER;
            byte code;
            foreach (string name in new[] { "Customer", "Product", "ProcMan", "ProcType" })
                if (!tags.ContainsKey(name) || !byte.TryParse(tags[name], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) return Status.ERROR_IN_HEADER;
            return Status.LOAD_OK;
        }

        private static byte HexTag(Dictionary<string, string> tags, string name)
        {
            return byte.Parse(tags[name], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One S-record: S, type digit, count, address, data, checksum, two hex digits a byte.
        /// Count is the bytes of address, data and checksum; checksum is FF less the low byte of
        /// the sum of count, address and data.
        /// </summary>
        /// <returns>False when the line is no well-formed record</returns>
        private static bool ParseRecord(string line, out int type, out int address, out byte[] data)
        {
            int[] addressBytes = { 2, 2, 3, 4, 0, 2, 3, 4, 3, 2 };                   //By record type; S4 is not used
            type = 0;
            address = 0;
            data = null;
            line = line.Trim();
            if ((line.Length < 4) || (line[0] != 'S') || (line[1] < '0') || (line[1] > '9')) return false;
            type = line[1] - '0';
            byte[] bytes;
            try { bytes = Convert.FromHexString(line.Substring(2)); }
            catch (FormatException) { return false; }
            int addressLength = addressBytes[type];
            if ((addressLength == 0) || (bytes[0] != bytes.Length - 1) || (bytes.Length < addressLength + 2)) return false;
            byte sum = 0;
            for (int i = 0; i < bytes.Length - 1; i++)
                sum += bytes[i];
            if ((byte)(0xFF - sum) != bytes[bytes.Length - 1]) return false;
            for (int i = 1; i <= addressLength; i++)
                address = (address << 8) | bytes[i];
            data = bytes[(1 + addressLength)..(bytes.Length - 1)];
            return true;
        }
        #endregion

        #region Uploading
        /// <summary>
        /// Starts uploading the loaded image. Progress arrives through ProgressUpdated.
        /// </summary>
        /// <param name="bootRev">The controller's boot revision: 1.1.0 and 1.2.0 take 256-byte rows, every other 64-byte rows</param>
        /// <returns>ACK once the upload started; ERROR when no image is loaded or an upload is running</returns>
        public Responce UploadToDevice(string bootRev)
        {
            if ((image == null) || (image.Count == 0) || uploadRunning) return Responce.ERROR;
            uploadRunning = true;
            uploadImage = image;
            progressTicker = 0;
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.RunWorkerAsync(bootRev);
            return Responce.ACK;
        }

        /// <summary>
        /// Erases each block that holds image bytes, writes the image a row at a time in address
        /// order, then resets the controller. Stops at the first answer that is not ACK.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            string bootRev = (string)e.Argument;
            bool bigRows = (bootRev == "1.1.0") || (bootRev == "1.2.0");
            int rowSize = bigRows ? 256 : 64;
            SCipBootClass boot = new SCipBootClass(workingPort);
            e.Result = false;

            foreach (int block in uploadImage.Keys.Select(a => a / BLOCK_SIZE).Distinct())
            {
                if (boot.EraseFlashBlock((byte)block) != Responce.ACK) return;
            }
            List<int> rows = uploadImage.Keys.Select(a => a / rowSize).Distinct().ToList();
            for (int r = 0; r < rows.Count; r++)
            {
                if (!WriteRow(boot, rows[r] * rowSize, rowSize, bigRows)) return;
                worker.ReportProgress(((r + 1) * 100) / rows.Count);
            }
            e.Result = (boot.ResetDevice() == Responce.ACK);
        }

        /// <summary>
        /// Sends one row to the controller's buffer, bytes the file does not set as FF, and writes it
        /// </summary>
        private bool WriteRow(SCipBootClass boot, int rowStart, int rowSize, bool bigRows)
        {
            byteArray address = new byteArray();
            address.Word = (ushort)rowStart;
            if (boot.SetAddress(address.Byte2, address.Byte1, (byte)(rowStart >> 16)) != Responce.ACK) return false;
            if (boot.ResetBufferPtrs() != Responce.ACK) return false;

            List<byte> packet = new List<byte>();
            int totalCount = 0;
            for (int a = rowStart; a < rowStart + rowSize; a++)
            {
                byte value;
                packet.Add(uploadImage.TryGetValue(a, out value) ? value : (byte)0xFF);
                if ((packet.Count == FILL_PACKET_SIZE) || (a == rowStart + rowSize - 1))
                {
                    totalCount += packet.Count;
                    if (boot.FillBuffer(packet, totalCount) != Responce.ACK) return false;
                    packet = new List<byte>();
                }
            }
            int bytesWritten = 0;
            if (bigRows)
                return (boot.WriteBigBuffer(ref bytesWritten) == Responce.ACK);
            return (boot.WriteBuffer(ref bytesWritten) == Responce.ACK);
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressTicker = e.ProgressPercentage;
            if (ProgressUpdated != null) ProgressUpdated(this, progressTicker);
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            uploadRunning = false;
            progressTicker = ((e.Error == null) && (bool)e.Result) ? -1 : -2;
            if (ProgressUpdated != null) ProgressUpdated(this, progressTicker);
        }
        #endregion

        /// <summary>
        /// Writes the text to the file, replacing it
        /// </summary>
        public void WriteToFile(string file, string text)
        {
            File.WriteAllText(file, text);
        }
    }
}

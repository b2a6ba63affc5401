/*
 * Emulates a disk drive over a link. ProcessCommand hunts for a 5A 5A sync pair and reads the
 * type, length, payload and checksum into the link's Req buffer. It answers each valid request in
 * Resp through Respond. A directory reference stores _refName, which Open and delete then use.
 * Open keeps a single FileStream in _file for the read and write requests. Files come from the
 * current directory. When the link reads nothing, ReadFull closes both the file and the link and
 * sets the flag that ExitNow reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace LaddieCon
{
    /// <summary>
    /// The disk drive: answers each request from the files of the working directory.
    /// </summary>
    class Tpdd
    {
        readonly ILaddieIo _io;
        readonly Config _config;
        bool _exit;
        string _refName;
        int _dirIndex;
        FileStream _file;

        public Tpdd(ILaddieIo io, Config config)
        {
            _io = io;
            _config = config;
        }

        /// <summary>
        /// Open the link.
        /// </summary>
        public void Activate()
        {
            _io.OpenComm();
        }

        /// <summary>
        /// True once the link has closed.
        /// </summary>
        public bool ExitNow()
        {
            return _exit;
        }

        /// <summary>
        /// Read one request block and send its return block, if it has one.
        /// </summary>
        public void ProcessCommand()
        {
            byte[] req = _io.Req;
            // Clearing req[1] before the first shift stops a stale 5A left from a previous request
            // from pairing with the first new byte.
            req[1] = 0;
            do {
                // Each new byte goes into req[1] while the previous one shifts to req[0], so the
                // loop ends only on two consecutive 5A bytes.
                req[0] = req[1];
                if (!ReadFull(1, 1))
                    return;
            } while (req[0] != 0x5A || req[1] != 0x5A);

            if (!ReadFull(2, 2))
                return;
            int len = req[3];
            // An over-long request is dropped without reading its payload, and the next call's
            // sync hunt then skips those bytes.
            if (len > _config.ReqSz || !ReadFull(4, len + 1))
                return;
            _io.DumpBuffer("I", req, (uint) (len + 5));
            // The checksum covers the type, the length and the payload, which is len + 2 bytes
            // starting at offset 2, and it sits right after them. A mismatch gets no answer.
            if (Checksum(req, 2, len + 2) != req[len + 4])
                return;

            switch (req[2]) {
                case 0x00:
                    // The payload starts at req[4] and holds 24 name bytes, one byte that is not
                    // read, and then the form byte at req[29].
                    DirRef(req[29]);
                    break;
                case 0x01:
                    Status(Open(req[4]));
                    break;
                case 0x02:
                    Close();
                    Status(0);
                    break;
                case 0x03:
                    // Reads up to RespSz bytes straight into Resp after its type and length. With
                    // RespSz set to 64, a 150-byte file comes back as 64, 64 and 22 bytes, and the
                    // next read returns 0, which gives 0x3F. With no readable file, n is -1, which
                    // gives 0x37.
                    int n = _file?.CanRead == true ? _file.Read(_io.Resp, 2, _config.RespSz) : -1;
                    if (n > 0)
                        Respond(0x10, n);
                    else
                        Status((byte) (n < 0 ? 0x37 : 0x3F));
                    break;
                case 0x04:
                    bool writing = _file?.CanWrite == true;
                    if (writing)
                        _file.Write(req, 4, len);
                    Status((byte) (writing ? 0 : 0x37));
                    break;
                case 0x05:
                    byte code = Named(true);
                    if (code == 0)
                        File.Delete(_refName);
                    Status(code);
                    break;
                case 0x07:
                    Status(0);
                    break;
                // Unknown types return before WriteResponse, so they get no answer.
                default:
                    return;
            }
            _io.WriteResponse();
        }

        bool ReadFull(int offset, int count)
        {
            while (count > 0) {
                // Read may return fewer bytes than asked, so the loop keeps advancing until count
                // is filled.
                int n = _io.Read(_io.Req, offset, count);
                if (n <= 0) {
                    _exit = true;
                    Close();
                    _io.CloseComm();
                    return false;
                }
                offset += n;
                count -= n;
            }
            return true;
        }

        static byte Checksum(byte[] buffer, int offset, int count)
        {
            // Sums the bytes as an int, complements the sum and keeps the low byte. For example,
            // type 0x12, length 1 and code 0 sum to 0x13, which gives 0xEC.
            return (byte) ~buffer.Skip(offset).Take(count).Sum(b => b);
        }

        void Respond(byte type, int len)
        {
            byte[] resp = _io.Resp;
            resp[0] = type;
            resp[1] = (byte) len;
            // The checksum byte follows the data, so Resp needs len + 3 bytes.
            resp[len + 2] = Checksum(resp, 0, len + 2);
            _io.RespLen = (uint) (len + 3);
        }

        void Status(byte code)
        {
            _io.Resp[2] = code;
            Respond(0x12, 1);
        }

        /// <summary>
        /// Form 00 references a name, 01 answers the first entry of the listing, 02 the next.
        /// </summary>
        void DirRef(byte form)
        {
            string name = null;
            if (form == 0) {
                // Spaces and NULs are stripped, so a name field holding B.DO padded with spaces
                // becomes B.DO. The name is kept even when no file exists, so that Open can create
                // it.
                _refName = Encoding.ASCII.GetString(_io.Req, 4, 24).Replace(" ", "").Replace("\0", "");
                if (File.Exists(_refName))
                    name = _refName;
            }
            else {
                // Form 1 restarts at index 0 and any other nonzero form advances by one. Past the
                // end of the listing, ElementAtOrDefault yields null, which produces an empty
                // entry.
                _dirIndex = form == 1 ? 0 : _dirIndex + 1;
                name = Listed().ElementAtOrDefault(_dirIndex);
            }

            byte[] resp = _io.Resp;
            long size = name == null ? 0 : new FileInfo(name).Length;
            Array.Clear(resp, 2, 24);
            if (name != null) {
                // The base name is padded to ExtOfs before the dot and the extension to ExtLen, so
                // in the tests AAA.BA goes out as "AAA   .BA".
                string wire = Path.GetFileNameWithoutExtension(name).PadRight((int) _config.ExtOfs) + "."
                              + Path.GetExtension(name).TrimStart('.').PadRight((int) _config.ExtLen);
                Encoding.ASCII.GetBytes(wire.PadRight(24), 0, 24, resp, 2);
            }
            resp[26] = (byte) 'F';
            // The size goes out high byte first, and only its low 16 bits are kept.
            resp[27] = (byte) (size >> 8);
            resp[28] = (byte) size;
            // 80 sectors of 1280 bytes; each file takes whole sectors.
            long used = Listed().Sum(f => (new FileInfo(f).Length + 1279) / 1280);
            // With files of 100 and 3000 bytes, the used count is 1 + 3 = 4 sectors, which gives
            // 76. Math.Max stops the count from going below zero before the byte cast.
            resp[29] = (byte) Math.Max(0, 80 - used);
            // The 0x1C data bytes cover resp[2] through resp[29].
            Respond(0x11, 0x1C);
        }

        string[] Listed()
        {
            // Only names whose base and extension fit ExtOfs and ExtLen are listed. They are
            // sorted ordinally, so form 2 steps through the same order on every call.
            return Directory.GetFiles(".").Select(Path.GetFileName)
                .Where(f => Path.GetFileNameWithoutExtension(f).Length <= _config.ExtOfs
                            && Path.GetExtension(f).TrimStart('.').Length <= _config.ExtLen)
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        byte Named(bool mustExist)
        {
            if (string.IsNullOrEmpty(_refName))
                return 0x30;
            // Returns 0x30 when no name has been referenced, and 0x10 only when the file must
            // exist and does not.
            return (byte) (mustExist && !File.Exists(_refName) ? 0x10 : 0);
        }

        /// <summary>
        /// Mode 01 writes a new file, 02 appends, 03 reads.
        /// </summary>
        byte Open(byte mode)
        {
            // Any open file is closed first, so at most one file is open at a time.
            Close();
            byte code = Named(mode == 3);
            // Mode 3 needs an existing file. Mode 1 creates or truncates the file, and any other
            // mode appends, creating the file if it is missing.
            if (code == 0)
                _file = mode == 3
                    ? File.OpenRead(_refName)
                    : new FileStream(_refName, mode == 1 ? FileMode.Create : FileMode.Append, FileAccess.Write);
            return code;
        }

        void Close()
        {
            _file?.Dispose();
            // Nulling the field makes the ?. checks in the read and write cases report that no
            // file is open.
            _file = null;
        }
    }
}

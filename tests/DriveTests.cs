/*
 * Runs LaddieCon as a child process in a fresh temp directory, connects over TCP or a socat pty
 * pair, and checks its replies byte for byte. Block frames a request, and Send writes it and reads
 * back one checksummed reply. Expect, Ref and Entry build on Send to check status codes, directory
 * references and listing entries. Dispose kills any child still running and deletes the directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace LaddieCon
{
    /// <summary>
    /// Starts LaddieCon in a temp folder and talks to it as a laptop would.
    /// </summary>
    public class DriveTests : IDisposable
    {
        static readonly string Bin = AppContext.BaseDirectory;
        /// <summary>
        /// An empty directory entry comes back as 24 NULs, which Entry's TrimEnd leaves in place.
        /// </summary>
        static readonly string NoName = new string('\0', 24);
        readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        Process _drive;
        Process _socat;
        Stream _link;

        public void Dispose()
        {
            // Child processes are killed before the delete because the drive runs inside the
            // directory being removed.
            foreach (Process p in new[] { _drive, _socat })
                if (p != null && !p.HasExited)
                    p.Kill();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ListsDirectoryOverTcp()
        {
            File.WriteAllBytes(_dir + "/AAA.BA", new byte[100]);
            File.WriteAllBytes(_dir + "/B.DO", new byte[3000]);
            // LONGNAME.TXT has an eight-character base, which is too long to be listed. AAA.BA
            // takes one 1280-byte sector and B.DO takes three, which leaves 76 of 80.
            File.WriteAllBytes(_dir + "/LONGNAME.TXT", new byte[1]);
            string banner = StartTcp("");

            Assert.Equal("AAA   .BA/100/76", Entry(Ref("", 1)));
            Assert.Equal("B     .DO/3000/76", Entry(Ref("", 2)));
            // A third step runs past the two listed files and gets the empty entry.
            Assert.Equal(NoName + "/0/76", Entry(Ref("", 2)));
            Assert.Equal("B     .DO/3000/76", Entry(Ref("B.DO", 0)));
            // A missing name also gives the empty entry, with size 0.
            Assert.Equal(NoName + "/0/76", Entry(Ref("NONE.DO", 0)));

            // A wrong checksum and an over-long request get no answer.
            byte[] bad = Block(1, new byte[] { 3 });
            // Index 5 is the checksum byte of the frame 5A 5A 01 01 03 cs.
            bad[5]++;
            _link.Write(bad);
            // A length byte of 131 is meant to exceed the request size. Its zero payload holds no
            // 5A 5A pair for the sync hunt to latch onto.
            _link.Write(Block(7, new byte[131]));
            // Only this request is answered. Its checksum is ~(0x12 + 0x01 + 0x00), whose low byte
            // is 0xEC.
            Assert.Equal(new byte[] { 0x12, 0x01, 0x00, 0xEC }, Send(7));

            // Closing the socket makes the drive's read return 0, which ends the drive with exit
            // code 0.
            _link.Close();
            Assert.True(_drive.WaitForExit(10000));
            Assert.Equal(0, _drive.ExitCode);
            Assert.Contains("Working Dir  : " + _dir, banner);
        }

        [Fact]
        public void SavesLoadsAndDeletesFiles()
        {
            byte[] old = Enumerable.Range(0, 150).Select(i => (byte) i).ToArray();
            File.WriteAllBytes(_dir + "/OLD.DO", old);
            // The -resp=64 option caps read blocks at 64 data bytes, which the three reads below
            // rely on.
            StartTcp("6 -resp=64");
            // The error paths: no name referenced, no file open, a name that is not there.
            Expect(0x30, 1, 3);
            Expect(0x30, 5);
            Expect(0x37, 3);
            Expect(0x37, 4, 1);
            // Once a missing name is referenced, open for read and delete fail with 0x10 instead.
            Ref("NONE.DO", 0);
            Expect(0x10, 1, 3);
            Expect(0x10, 5);

            // The 148 bytes go out as two write requests of 128 and 20 bytes.
            byte[] saved = old.Reverse().Take(148).ToArray();
            Ref("NEW.DO", 0);
            Expect(0x00, 1, 1);
            Expect(0x00, 4, saved[..128]);
            Expect(0x00, 4, saved[128..]);
            Expect(0x00, 2);
            Assert.Equal(saved, File.ReadAllBytes(_dir + "/NEW.DO"));
            // Mode 2 appends, so the file grows to saved followed by "tail".
            Expect(0x00, 1, 2);
            Expect(0x00, 4, Encoding.ASCII.GetBytes("tail"));
            Expect(0x00, 2);
            Assert.Equal(saved.Concat(Encoding.ASCII.GetBytes("tail")), File.ReadAllBytes(_dir + "/NEW.DO"));

            Ref("OLD.DO", 0);
            Expect(0x00, 1, 3);
            byte[][] blocks = { Send(3), Send(3), Send(3) };
            // The 150 bytes at 64 per block come back as 64, 64 and 22, each block with type 0x10.
            Assert.Equal("10/64 10/64 10/22", string.Join(" ", blocks.Select(b => $"{b[0]:X}/{b[1]}")));
            // The range [2..^1] drops the type, length and checksum from each block.
            Assert.Equal(old, blocks.SelectMany(b => b[2..^1]));
            Expect(0x3F, 3);

            Ref("NEW.DO", 0);
            Expect(0x00, 5);
            Assert.False(File.Exists(_dir + "/NEW.DO"));
            // After the delete only OLD.DO remains, and its 150 bytes take one sector, which
            // leaves 79.
            Assert.Equal("OLD   .DO/150/79", Entry(Ref("", 1)));
            Assert.Equal(NoName + "/0/79", Entry(Ref("", 2)));
        }

        /// <summary>
        /// Runs twice, each time passing the option to the drive together with the environment
        /// variable and a library path under the build directory.
        /// </summary>
        [Theory]
        [InlineData("", "LD_PRELOAD", "libptymodem.so")]
        [InlineData("-win32", "LD_LIBRARY_PATH", "")]
        public void ServesOverSerialPty(string option, string variable, string library)
        {
            File.WriteAllBytes(_dir + "/A.DO", Encoding.ASCII.GetBytes("hello"));
            string pty = Directory.CreateDirectory(_dir + "/pty").FullName;
            // socat links two ptys: the tpdd end is for the drive and the m100 end is for the
            // test.
            _socat = Start("socat", $"pty,raw,echo=0,link={pty}/tpdd pty,raw,echo=0,link={pty}/m100");
            // Waits up to 200 × 50 ms, which is 10 seconds, for socat to create the link.
            for (int i = 0; i < 200 && !File.Exists(pty + "/m100"); i++)
                Thread.Sleep(50);
            _drive = Start("dotnet", $"{Bin}LaddieCon.dll {pty}/tpdd 6 {option}", variable, Bin + library);
            // The pty is opened only after the drive prints its Opening line.
            ReadUntil("Opening");
            // A buffer size of 1 turns off FileStream buffering, so each request is written at
            // once.
            _link = new FileStream(pty + "/m100", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);

            Assert.Equal("A     .DO/5/79", Entry(Ref("", 1)));
            Ref("A.DO", 0);
            Expect(0x00, 1, 3);
            Assert.Equal("hello", Encoding.ASCII.GetString(Send(3), 2, 5));
        }

        Process Start(string file, string args, string variable = null, string value = null)
        {
            // The working directory is the temp directory, so the drive serves its files. Standard
            // output is redirected so that ReadUntil can read it.
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = _dir, RedirectStandardOutput = true };
            if (variable != null)
                info.Environment[variable] = value;
            return Process.Start(info);
        }

        string ReadUntil(string text)
        {
            string output = "", line;
            // Consumes lines up to and including the first one that contains text, and returns the
            // lines before it. Reaching the end of the output also stops it.
            while ((line = _drive.StandardOutput.ReadLine()) != null && !line.Contains(text))
                output += line + "\n";
            return output;
        }

        string StartTcp(string args)
        {
            // Port 0 makes the OS pick a free port, which is then released so the drive can bind
            // it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint) free.LocalEndpoint).Port;
            free.Stop();
            _drive = Start("dotnet", $"{Bin}LaddieCon.dll tcp://-:{port} {args}");
            string banner = ReadUntil("Listening on");
            // The test connects only after the Listening line appears, so the listener is already
            // up.
            _link = new TcpClient("127.0.0.1", port).GetStream();
            return banner;
        }

        static byte[] Block(byte type, byte[] data)
        {
            byte[] body = new[] { type, (byte) data.Length }.Concat(data).ToArray();
            // The frame is 5A 5A, the type, the length, the data, and the low byte of the
            // complemented body sum, which is the same checksum Tpdd computes.
            return new byte[] { 0x5A, 0x5A }.Concat(body).Append((byte) ~body.Sum(b => b)).ToArray();
        }

        byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            // Waits up to 10 seconds for exactly count bytes and fails with "no answer" otherwise.
            Assert.True(_link.ReadExactlyAsync(buffer).AsTask().Wait(10000), "no answer");
            return buffer;
        }

        byte[] Send(byte type, params byte[] data)
        {
            _link.Write(Block(type, data));
            byte[] block = Read(2);
            // The length byte gives the data size, and one more byte is the checksum.
            block = block.Concat(Read(block[1] + 1)).ToArray();
            // Rebuilding the block from its type and data recomputes the checksum, which is
            // compared with the one received.
            Assert.Equal(Block(block[0], block[2..^1]).Last(), block.Last());
            return block;
        }

        void Expect(byte code, byte type, params byte[] data)
        {
            // A status reply is type 0x12, length 1, and then the code.
            Assert.Equal(new byte[] { 0x12, 0x01, code }, Send(type, data)[..3]);
        }

        byte[] Ref(string name, byte form)
        {
            // The payload is the name padded to 24 bytes, a zero, and then the form byte, which
            // lands at req[29] in the drive.
            return Send(0, Encoding.ASCII.GetBytes(name.PadRight(24)).Append((byte) 0).Append(form).ToArray());
        }

        static string Entry(byte[] block)
        {
            // Joins the name trimmed of trailing spaces, the size from bytes 27 and 28 (high byte
            // first), and the free-sector count from byte 29.
            return Encoding.ASCII.GetString(block, 2, 24).TrimEnd() + "/" + (block[27] << 8 | block[28]) + "/" + block[29];
        }
    }
}

// Stand-in for the UHF RFID reader hardware, which these machines lack (see ../shared/device.md).
// It keeps its own state (settings, the tags in its field and their memory) and computes every
// answer to the frames that weltetra.reader.api.Reader sends from that state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ReaderDevice
{
    class Tag
    {
        // bank 0 kill and access passwords, 1 CRC PC EPC, 2 TID, 3 user
        public ushort[][] Banks = new ushort[4][];
        // write locks of kill password, access password, EPC, TID, user
        public bool[] Locked = new bool[5];

        public Tag(string epc, string tid)
        {
            Banks[0] = new ushort[4];
            Banks[1] = new ushort[18];
            Banks[1][1] = (ushort)((epc.Length / 4) << 11);
            Array.Copy(Words(epc), 0, Banks[1], 2, epc.Length / 4);
            Banks[2] = Words(tid);
            Banks[3] = new ushort[8];
        }
        public static ushort[] Words(string hex)
        {
            ushort[] words = new ushort[hex.Length / 4];
            for (int i = 0; i < words.Length; i++)
            {
                words[i] = Convert.ToUInt16(hex.Substring(i * 4, 4), 16);
            }
            return words;
        }
        public static string Hex(ushort[] words, int start, int count)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < start + count; i++)
            {
                sb.Append(words[i].ToString("X4"));
            }
            return sb.ToString();
        }
        public string PcEpc { get { return Hex(Banks[1], 1, 1 + (Banks[1][1] >> 11)); } }
        public string AccessPassword { get { return Hex(Banks[0], 2, 2); } }
        public string KillPassword { get { return Hex(Banks[0], 0, 2); } }
        public bool Matches(string bitMask)
        {
            // x m bank offset(bits) count(bits) mask(hex)
            string[] m = bitMask.Split(' ');
            if (m.Length < 4) return true;
            int bank = int.Parse(m[0]), offset = int.Parse(m[1]), count = int.Parse(m[2]);
            string bits = string.Concat(Banks[bank].Select(w => Convert.ToString(w, 2).PadLeft(16, '0')));
            string mask = string.Concat(m[3].Select(c => Convert.ToString(Convert.ToInt32(c.ToString(), 16), 2).PadLeft(4, '0')));
            return offset + count <= bits.Length && count <= mask.Length && bits.Substring(offset, count) == mask.Substring(0, count);
        }
    }

    class Program
    {
        const int Block = 1024;
        static readonly object writeLock = new object();
        static Stream host;
        static List<Tag> field = new List<Tag>();
        static Dictionary<string, string> settings = new Dictionary<string, string>();
        static Dictionary<string, string> defaults = new Dictionary<string, string>
        {
            { "b", "1" }, { "e", "1" }, { "p", "300" }, { "%", "300" }, { "q", "4" }, { "t", "10" }, { "o", "1" },
        };
        static volatile bool inventorying;
        static Thread inventory;
        static Timer heartbeat;
        static char[] sioOutputs = "0000".ToCharArray();
        static char[] sioInputs = "0000".ToCharArray();
        static char[] sioLeds = "0000".ToCharArray();
        static string sioTestMode = "0";
        static FileStream receiving;
        static FileStream sending;

        static void Main(string[] args)
        {
            field.Add(new Tag("300833B2DDD9014000000001", "E2003412013A0001"));
            field.Add(new Tag("300833B2DDD9014000000002", "E2003412013A0002"));
            field.Add(new Tag("300833B2DDD9014000000003", "E2003412013A0003"));
            new Thread(ReadConsole) { IsBackground = true }.Start();
            if (args.Length >= 2 && args[0] == "--connect")
            {
                string[] hostPort = args[1].Split(':');
                TcpClient client = new TcpClient(hostPort[0], int.Parse(hostPort[1]));
                Console.WriteLine("ReaderDevice connected to " + args[1]);
                Serve(client);
                return;
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 5578);
            listener.Start();
            Console.WriteLine("ReaderDevice listening on " + listener.LocalEndpoint);
            while (true)
            {
                Serve(listener.AcceptTcpClient());
            }
        }

        static void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.StartsWith(">"))
                {
                    Emit(line);
                }
                else if (line.StartsWith("send "))
                {
                    string name = line.Substring(5).Trim();
                    sending = new FileStream(name, FileMode.Open, FileAccess.Read);
                    SendPacket(1, Encoding.Default.GetBytes(Path.GetFileName(name) + "|" + sending.Length));
                }
            }
        }

        static void Serve(TcpClient client)
        {
            IPEndPoint local = (IPEndPoint)client.Client.LocalEndPoint;
            defaults["r"] = local.Address.ToString();
            defaults["2"] = local.Port.ToString();
            lock (writeLock)
            {
                host = client.GetStream();
            }
            List<byte> buf = new List<byte>();
            byte[] chunk = new byte[4096];
            try
            {
                int n;
                while ((n = host.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buf.AddRange(chunk.Take(n));
                    while (buf.Count > 0)
                    {
                        if (buf[0] == 1)
                        {
                            if (buf.Count < 4 || buf.Count < (buf[2] | buf[3] << 8)) break;
                            int length = buf[2] | buf[3] << 8;
                            OnPacket(buf[1], buf.Skip(4).Take(length - 4).ToArray());
                            buf.RemoveRange(0, length);
                        }
                        else if (buf[0] == '>')
                        {
                            int end = IndexOfCrLf(buf);
                            if (end < 0) break;
                            string command = Encoding.ASCII.GetString(buf.ToArray(), 1, end - 1);
                            buf.RemoveRange(0, end + 2);
                            if (!OnCommand(command)) return;
                        }
                        else
                        {
                            buf.RemoveAt(0);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                StopInventory();
                SetHeartbeat(0);
                lock (writeLock)
                {
                    host = null;
                }
                client.Close();
            }
        }

        static int IndexOfCrLf(List<byte> buf)
        {
            for (int i = 0; i + 1 < buf.Count; i++)
            {
                if (buf[i] == '\r' && buf[i + 1] == '\n') return i;
            }
            return -1;
        }

        // Writes one frame on its own, then waits, so that two frames seldom share a receive.
        static void Emit(string frame)
        {
            Write(Encoding.ASCII.GetBytes(frame + "\r\n"));
        }
        static void Write(byte[] bytes)
        {
            lock (writeLock)
            {
                if (host == null) return;
                try
                {
                    host.Write(bytes, 0, bytes.Length);
                }
                catch (IOException)
                {
                }
                Thread.Sleep(30);
            }
        }

        // Returns false when the connection is to close.
        static bool OnCommand(string command)
        {
            string[] t = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) return true;
            switch (t[0])
            {
                case "y": Get(t); break;
                case "x": Set(t); break;
                case "f": StartInventory(false, true); break;
                case "g": StartInventory(true, true); break;
                case "e": StartInventory(false, false); break;
                case "3":
                    StopInventory();
                    Emit(">9S");
                    Emit(">9C01");
                    break;
                case "s": settings["carrier"] = t.Length > 1 ? t[1] : "1"; break;
                case "t": settings["n"] = t[1]; break;
                case "v": settings["modulation"] = t[1]; break;
                case "r": Emit(">9C" + Access(t, false)); break;
                case "w": Emit(">9C" + Access(t, true)); break;
                case "l": Emit(">9C" + Lock(t)); break;
                case "k": Emit(">9C" + Kill(t)); break;
                case "0":
                    return !(t.Length > 1 && t[1] == "reboot");
            }
            return true;
        }

        static void Get(string[] t)
        {
            if (t.Length < 2) return;
            if (t[1] == "v")
            {
                string n = t.Length > 2 ? t[2] : "0";
                Emit(">v" + n + (n == "9" ? (inventorying ? "3" : "2") : "ReaderDevice 1.0"));
                return;
            }
            if (t[1] == "Q" && t.Length > 2 && t[2] == "9")
            {
                Monitor();
                return;
            }
            string key = string.Join(" ", t.Skip(1));
            string value;
            if (!settings.TryGetValue(key, out value) && !defaults.TryGetValue(t[1], out value))
            {
                value = "0";
            }
            Emit(">" + string.Concat(t.Skip(1)) + value);
        }

        static void Set(string[] t)
        {
            if (t.Length < 2) return;
            switch (t[1])
            {
                case "d":
                    settings.Clear();
                    SetHeartbeat(0);
                    return;
                case "_":
                    SmartIo(t.Length > 2 ? t[2] : "");
                    return;
                case ".":
                    SetHeartbeat(int.Parse(t[2]));
                    break;
            }
            // every leading part of the command is a key a get can ask for: x % 1 300 answers y % 1
            for (int k = 2; k <= t.Length; k++)
            {
                settings[string.Join(" ", t.Skip(1).Take(k - 1))] = string.Join(" ", t.Skip(k));
            }
        }

        static void SetHeartbeat(int seconds)
        {
            if (heartbeat != null)
            {
                heartbeat.Dispose();
                heartbeat = null;
            }
            if (seconds > 0)
            {
                heartbeat = new Timer(o => Emit(">9H"), null, seconds * 1000, seconds * 1000);
            }
        }

        static void SmartIo(string frame)
        {
            // <#PPACxxyy#
            if (!frame.StartsWith("<#PPAC") || frame.Length < 11) return;
            string xx = frame.Substring(6, 2);
            int port = frame[8] - '1';
            switch (xx)
            {
                case "OS": Emit(">#PPACOS" + new string(sioOutputs) + "#"); break;
                case "IS": Emit(">#PPACIS" + new string(sioInputs) + "#"); break;
                case "GV": Emit(">#PPACGV" + "1.0" + "#"); break;
                case "LE": if (port >= 0 && port < sioOutputs.Length) sioOutputs[port] = frame[9]; break;
                case "ST": if (port >= 0 && port < sioLeds.Length) sioLeds[port] = frame[9]; break;
                case "CL":
                    sioOutputs = "0000".ToCharArray();
                    sioLeds = "0000".ToCharArray();
                    break;
                case "PR": sioTestMode = frame.Substring(9, 1); break;
            }
        }

        static void StartInventory(bool select, bool continuous)
        {
            StopInventory();
            inventorying = true;
            inventory = new Thread(() =>
            {
                do
                {
                    DateTime start = DateTime.Now;
                    string mask;
                    settings.TryGetValue("m", out mask);
                    foreach (Tag tag in field.ToArray())
                    {
                        if (!inventorying) return;
                        if (!select || mask == null || tag.Matches(mask)) Emit(">9T" + tag.PcEpc);
                    }
                    int rest = 100 - (int)(DateTime.Now - start).TotalMilliseconds;
                    if (rest > 0) Thread.Sleep(rest);
                }
                while (continuous && inventorying);
                if (!continuous)
                {
                    inventorying = false;
                    Emit(">9C01");
                }
            });
            inventory.Start();
        }

        static void StopInventory()
        {
            inventorying = false;
            if (inventory != null && inventory != Thread.CurrentThread)
            {
                inventory.Join();
            }
            inventory = null;
        }

        static void Monitor()
        {
            Tag[] tags = field.ToArray();
            Emit(">Q9" + tags.Length);
            Emit(">Q9S");
            foreach (Tag tag in tags)
            {
                // one 54-byte record: PC and EPC, antenna, RSSI, padded, no leading '>'
                Write(Encoding.ASCII.GetBytes((tag.PcEpc + ",1,-55").PadRight(52).Substring(0, 52) + "\r\n"));
            }
            Emit(">Q9E");
        }

        static int Field(int bank, int location)
        {
            return bank == 0 ? (location < 2 ? 0 : 1) : bank + 1;
        }

        // r bank loc len [pw] / w bank loc data [pw]: answers the response code
        static string Access(string[] t, bool write)
        {
            if (t.Length < 4) return "99";
            if (field.Count == 0) return "26";
            Tag tag = field[0];
            int bank = int.Parse(t[1]), location = int.Parse(t[2]);
            ushort[] data = write ? Tag.Words(t[3]) : null;
            int length = write ? data.Length : int.Parse(t[3]);
            string password = t.Length > 4 ? t[4] : null;
            if (bank < 0 || bank > 3) return "99";
            if (password != null && password != tag.AccessPassword) return "25";
            ushort[] memory = tag.Banks[bank];
            if (location + length > memory.Length) return "03";
            for (int i = location; i < location + length; i++)
            {
                if (password == null && tag.Locked[Field(bank, i)] && (write || bank == 0)) return "04";
            }
            if (write)
            {
                Array.Copy(data, 0, memory, location, length);
                return "01";
            }
            Emit(">9T" + Tag.Hex(memory, location, length));
            return "01";
        }

        // l mask action [pw]: ten bits each, two a memory field (kill, access, EPC, TID, user), the first of a pair the write lock
        static string Lock(string[] t)
        {
            if (t.Length < 3) return "99";
            if (field.Count == 0) return "26";
            Tag tag = field[0];
            if (t.Length > 3 && t[3] != tag.AccessPassword) return "25";
            int mask = Convert.ToInt32(t[1], 16), action = Convert.ToInt32(t[2], 16);
            for (int i = 0; i < 5; i++)
            {
                int bit = 1 << (9 - 2 * i);
                // Only the first bit of each pair is read. EPC Gen2 defines the second bit of a
                // pair as the permalock bit, and this stub ignores it, so a mask holding only
                // permalock bits changes nothing here.
                if ((mask & bit) != 0) tag.Locked[i] = (action & bit) != 0;
            }
            return "01";
        }

        static string Kill(string[] t)
        {
            if (field.Count == 0) return "26";
            if (t.Length < 2 || t[1] != field[0].KillPassword) return "25";
            field.RemoveAt(0);
            return "01";
        }

        // File transfer packets: [1, command, length low, length high, data]
        static void SendPacket(byte command, byte[] data)
        {
            byte[] packet = new byte[4 + (data == null ? 0 : data.Length)];
            packet[0] = 1;
            packet[1] = command;
            packet[2] = (byte)packet.Length;
            packet[3] = (byte)(packet.Length >> 8);
            if (data != null) Array.Copy(data, 0, packet, 4, data.Length);
            Write(packet);
        }

        static void OnPacket(byte command, byte[] data)
        {
            switch (command)
            {
                case 1: // transfer: name|size[|item]
                    string name = Path.GetFileName(Encoding.Default.GetString(data).Split('|')[0]);
                    receiving = new FileStream(name, FileMode.Create, FileAccess.Write);
                    SendPacket(2, null);
                    break;
                case 2: // ready: next block of the file being sent, or its end
                    if (sending == null) break;
                    byte[] block = new byte[Block];
                    int count = sending.Read(block, 0, Block);
                    if (count > 0)
                    {
                        SendPacket(4, block.Take(count).ToArray());
                    }
                    else
                    {
                        sending.Close();
                        sending = null;
                        SendPacket(5, null);
                    }
                    break;
                case 3: // error
                case 5: // eof
                    if (receiving != null) receiving.Close();
                    receiving = null;
                    if (sending != null) sending.Close();
                    sending = null;
                    break;
                case 4: // block
                    receiving.Write(data, 0, data.Length);
                    SendPacket(2, null);
                    break;
            }
        }
    }
}

// Stand-in for the Norrinix access control server, which commands door controllers and cannot be
// had here. It serves one plug-in connection after another on 127.0.0.1 from a small data file, and
// acts as the doors and the staff on typed lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace NorrinixServer
{
    public class StandInServer
    {
        private class Device
        {
            public int Id, ReaderCount, Type, HardwareType, Mode;
            public string Name;
        }

        private class Employee
        {
            public string Name;
            public byte[] Photo = new byte[0];
        }

        private const int ModeLocked = 2, ModeUnlocked = 4, ModeNormal = 8;

        private readonly object _lock = new object();
        private readonly string _user;
        private readonly string _password;
        private readonly List<(int Id, int Flags, string Name)> _eventTypes = new List<(int, int, string)>();
        private readonly SortedDictionary<int, Device> _devices = new SortedDictionary<int, Device>();
        private readonly SortedDictionary<int, Employee> _employees = new SortedDictionary<int, Employee>();
        private TcpListener _listener;
        private TcpClient _connection;
        private bool _eventsSubscribed;
        private bool _employeesSubscribed;

        public int Port { get; private set; }

        /// <summary>
        /// Every door command received, as the line printed for it: "set-mode device mode",
        /// "open device direction" or "operator device action".
        /// </summary>
        public BlockingCollection<string> Commands { get; } = new BlockingCollection<string>();

        public StandInServer(string dataFile)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            foreach (var line in File.ReadAllLines(dataFile).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                var f = line.Split(' ');
                switch (f[0])
                {
                    case "user":
                        _user = Rest(f, 1);
                        break;
                    case "password":
                        _password = Rest(f, 1);
                        break;
                    case "eventtype":
                        _eventTypes.Add((int.Parse(f[1]), int.Parse(f[2]), Rest(f, 3)));
                        break;
                    case "device":
                        _devices[int.Parse(f[1])] = new Device { Id = int.Parse(f[1]), ReaderCount = int.Parse(f[2]), Type = int.Parse(f[3]),
                                                                 HardwareType = int.Parse(f[4]), Mode = int.Parse(f[5]), Name = Rest(f, 6) };
                        break;
                    case "employee":
                        _employees[int.Parse(f[1])] = new Employee { Name = Rest(f, 3), Photo = f[2] == "-" ? new byte[0] : File.ReadAllBytes(Path.Combine(folder, f[2])) };
                        break;
                }
            }
        }

        /// <summary>
        /// Port 0 takes a free port, which Port then tells.
        /// </summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_lock)
            {
                _connection?.Close();
            }
        }

        /// <summary>
        /// Acts on one typed line and says what it did.
        /// </summary>
        public string Handle(string line)
        {
            var f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            lock (_lock)
            {
                switch (f.FirstOrDefault())
                {
                    case "event" when f.Length >= 3:
                        SendEvent(int.Parse(f[1]), int.Parse(f[2]), f.Length > 3 ? int.Parse(f[3]) : 0, f.Length > 4 ? int.Parse(f[4]) : 0);
                        return "event sent";
                    case "emp" when f.Length >= 3:
                    {
                        var id = int.Parse(f[1]);
                        _employees.TryGetValue(id, out var known);
                        _employees[id] = new Employee { Name = Rest(f, 2), Photo = known?.Photo ?? new byte[0] };
                        SendEmployeeUpdate(1, id);
                        return "employee " + id + " saved";
                    }
                    case "del" when f.Length == 2:
                    {
                        var id = int.Parse(f[1]);
                        if (!_employees.Remove(id))
                            return "no employee " + id;
                        SendEmployeeUpdate(2, id);
                        return "employee " + id + " deleted";
                    }
                    default:
                        return "commands: event <device> <eventType> [flags] [holderId] | emp <id> <name> | del <id>";
                }
            }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient connection;
                try
                {
                    connection = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                lock (_lock)
                {
                    _connection = connection;
                    _eventsSubscribed = _employeesSubscribed = false;
                }
                Console.WriteLine("plug-in connected");
                try
                {
                    FrameReader request;
                    while ((request = FrameReader.Read(connection.GetStream())) != null)
                        Answer(request);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
                lock (_lock)
                {
                    _connection = null;
                }
                connection.Close();
                Console.WriteLine("plug-in disconnected");
            }
        }

        /// <summary>
        /// Requests (type 1) get a reply with their transaction id and the code plus one; async
        /// messages get none.
        /// </summary>
        private void Answer(FrameReader request)
        {
            var reply = new FrameWriter();
            lock (_lock)
            {
                switch (request.Code)
                {
                    case 107: // log-on
                    {
                        request.Int();
                        request.Int();
                        var user = request.Str();
                        var hash = request.Bytes(16);
                        var accepted = user == _user && hash.SequenceEqual(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(_password)));
                        Console.WriteLine("log-on " + user + (accepted ? " accepted" : " refused"));
                        reply.Int(accepted ? 0 : 1);
                        break;
                    }
                    case 29: // ping
                        break;
                    case 262: // event types
                        foreach (var type in _eventTypes)
                            reply.Int(type.Id).Int(type.Flags).Str(type.Name);
                        reply.Int(0);
                        break;
                    case 264: // devices
                        foreach (var d in _devices.Values)
                            reply.Int(d.Id).Int(d.ReaderCount).Int(d.Type).Int(d.HardwareType).Int(d.Mode).Str(d.Name);
                        reply.Int(0);
                        break;
                    case 266: // employee
                    {
                        var id = request.Int();
                        reply.Int(id);
                        if (_employees.TryGetValue(id, out var employee))
                            reply.Int(0).Str(employee.Name).Int(employee.Photo.Length).Int(employee.Photo.Length).Bytes(employee.Photo);
                        else
                            reply.Int(1);
                        break;
                    }
                    case 270: // subscribe to controller events
                        _eventsSubscribed = true;
                        break;
                    case 268: // subscribe to employee updates
                        _employeesSubscribed = true;
                        SendEmployeeUpdate(1, _employees.Keys.ToArray());
                        break;
                    case 272: // set mode
                    {
                        var mode = request.Int();
                        var device = request.Int();
                        Command("set-mode " + device + " " + mode);
                        if (_devices.TryGetValue(device, out var d))
                            d.Mode = d.Mode & ~(ModeLocked | ModeUnlocked | ModeNormal) | mode;
                        SendEvent(device, mode == ModeLocked ? 0x1F : mode == ModeUnlocked ? 0x20 : 0x1E, 0, 0);
                        break;
                    }
                    case 122: // open
                    {
                        request.Int();
                        var device = request.Int();
                        var direction = request.Byte();
                        Command("open " + device + " " + direction);
                        SendEvent(device, 0x25, direction, 0);
                        break;
                    }
                    case 118: // operator action
                        Command("operator " + request.Int() + " " + request.Int());
                        break;
                    default:
                        Console.WriteLine("unknown message code " + request.Code);
                        break;
                }
                if (request.Type == 1)
                    Send(reply.ToFrame(FrameWriter.Reply, request.TransactionId, request.Code + 1));
            }
        }

        private void Command(string line)
        {
            Console.WriteLine(line);
            Commands.Add(line);
        }

        /// <summary>
        /// Flags 1 and 2 give the event's direction, A or B.
        /// </summary>
        private void SendEvent(int device, int eventType, int flags, int holderId)
        {
            if (_eventsSubscribed)
                Send(new FrameWriter().DateTime(DateTime.Now).Int(eventType).Int(device).Int(0).Int(holderId).Int(flags)
                                      .Bytes(new byte[8]).Int(device).ToFrame(FrameWriter.Async, -1, 271));
        }

        /// <summary>
        /// Action 1 inserts or changes the employees, with their names and photo stamps; 2 deletes
        /// them.
        /// </summary>
        private void SendEmployeeUpdate(int action, params int[] ids)
        {
            if (!_employeesSubscribed)
                return;
            var update = new FrameWriter();
            foreach (var id in ids)
            {
                update.Int(action).Int(id);
                if (action == 1)
                    update.Str(_employees[id].Name).Int(_employees[id].Photo.Length);
            }
            Send(update.Int(0).ToFrame(FrameWriter.Async, -1, 269));
        }

        private void Send(byte[] frame)
        {
            try
            {
                _connection?.GetStream().Write(frame, 0, frame.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
        }

        private static string Rest(string[] fields, int from)
        {
            return string.Join(" ", fields.Skip(from));
        }
    }
}

// Stand-in for the main process that starts and drives the worker. That program is not part of
// this repository and is not rebuilt here: this one does only what the worker needs of it. It
// serves the connection data given on its command line, starts the worker from its own folder,
// passes typed commands on to it and prints the messages that the worker forwards.

using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using CloudStairsGateway.Domain;
using CloudStairsGateway.Domain.Wcf;
using CloudStairsGateway.Domain.Wcf.InvocationData;
using CloudStairsGatewayClient.Domain.GatewayWorker;

namespace GatewayMaster
{
    /// <summary>
    /// Hosts the calls the worker makes, starts the worker and holds the channel to it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class MainProcess : IGatewayMasterSideServices, IDisposable
    {
        private readonly ConnectionData _connectionData;
        private readonly ServiceHost _host;
        private readonly GatewayWorkerSideServicesClient _client;
        private readonly Guid _instanceId = Guid.NewGuid();
        private readonly AddressService _addressService = new AddressService();
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim();

        public MainProcess(ConnectionData connectionData)
        {
            _connectionData = connectionData;
            var bindingFactory = new NetNamedPipeBindingFactory();
            _host = new ServiceHost(this, _addressService.BuildUriAddress(_instanceId, AddressType.HostedInMaster));
            _host.AddServiceEndpoint(typeof(IGatewayMasterSideServices), bindingFactory.BuildBinding(), "");
            _client = new GatewayWorkerSideServicesClient(new Settings(_instanceId), _addressService, bindingFactory);
        }

        public event Action<ReceivedMessageData> MessageReceived;

        public Process Worker { get; private set; }

        public IGatewayWorkerSideServices WorkerServices => _client.WorkerServices;

        /// <summary>
        /// Starts the worker and returns once it is ready; throws when it ends or stays silent first.
        /// </summary>
        public void Start(TimeSpan timeout)
        {
            _host.Open();
            var worker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudStairsGateway.exe");
            Worker = Process.Start(new ProcessStartInfo("mono",
                $"\"{worker}\" {_addressService.InstanceIdAsString(_instanceId)}")
            {
                UseShellExecute = false
            });
            SpinWait.SpinUntil(() => _ready.IsSet || Worker.HasExited, timeout);
            if (!_ready.IsSet)
                throw new TimeoutException("The worker did not announce that it is ready.");
            _client.Start();
        }

        public ConnectionData GetConnectionData()
        {
            return _connectionData;
        }

        public void NotifyReceivedMessage(ReceivedMessageData data)
        {
            MessageReceived?.Invoke(data);
        }

        public void NotifyWorkerReady()
        {
            _ready.Set();
        }

        /// <summary>
        /// Closes the host, so a worker that is still running misses its main process and ends.
        /// </summary>
        public void Dispose()
        {
            _host.Close();
        }
    }

    internal class Program
    {
        private const string Usage =
            "commands: connect <clientId> | autoconnect <clientId> | subscribe <address> | publish <address> <text> | shutdown";

        private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(30);

        private static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("usage: GatewayMaster.exe <clientId> <host> <port> <user> <password>");
                return 2;
            }

            var main = new MainProcess(new ConnectionData(args[0], args[1], int.Parse(args[2]), args[3], args[4]));
            main.MessageReceived += m => Console.WriteLine($"received {m.Address}: {Encoding.UTF8.GetString(m.Message)}");
            main.Start(TimeSpan.FromSeconds(30));
            Console.WriteLine("ready");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                var command = Command(main.WorkerServices, words);
                if (command == null)
                {
                    Console.WriteLine(Usage);
                    continue;
                }

                try
                {
                    command();
                    Console.WriteLine("ok");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"error: {e.Message}");
                }

                if (words[0] == "shutdown")
                    break;
            }

            main.Dispose();
            main.Worker.WaitForExit();
            Console.WriteLine($"worker exit code: {main.Worker.ExitCode}");
            return 0;
        }

        private static Action Command(IGatewayWorkerSideServices worker, string[] words)
        {
            var command = words.Length > 0 ? words[0] : "";
            switch (words.Length)
            {
                case 1 when command == "shutdown":
                    return worker.Shutdown;
                case 2 when command == "connect":
                    return () => worker.StartWithExplicitConnect(words[1]);
                case 2 when command == "autoconnect":
                    return () => worker.StartWithAutoReconnecting(words[1]);
                case 2 when command == "subscribe":
                    return () => worker.Subscribe(new SubscribeData(words[1], OperationTimeout));
                case 3 when command == "publish":
                    return () => worker.Publish(new PublishData(words[1], Encoding.UTF8.GetBytes(words[2]), OperationTimeout));
                default:
                    return null;
            }
        }
    }
}

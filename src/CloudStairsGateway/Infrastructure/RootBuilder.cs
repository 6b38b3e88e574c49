/*
 * Wires the worker's object graph with Autofac and resolves GatewayWorker as the root. Almost
 * every registration is a single instance, so the master client, services object, heartbeat and
 * processor are shared by all consumers. The caller's factory builds the messaging client and
 * receives the shared ConnectionDataStore, so it can read data that GatewayWorker fills in later.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Autofac;
using CloudStairsGateway.Domain;
using CloudStairsGateway.Domain.Wcf;
using CloudStairsGateway.Domain.Wcf.GatewayMasterSide;
using CloudStairsGateway.Domain.Wcf.GatewayWorkerSide;
using CloudStairsGateway.Domain.Wcf.InvocationData;
using CloudStairsGatewayClient.Domain;

namespace CloudStairsGateway.Infrastructure
{
    public class RootBuilder
    {
        public GatewayWorker Root { get; }

        /// <summary>
        /// Mutable holder shared between GatewayWorker, which sets Data after contacting the
        /// master, and the messaging-client factory, which reads it. Data is null until then.
        /// </summary>
        public class ConnectionDataStore
        {
            public ConnectionData Data { get; set; }
        }

        public RootBuilder(string[] args, Func<ConnectionDataStore, IMessagingClient> messagingClientFactory)
        {
            var builder = new ContainerBuilder();

            var connectionDataStore = new ConnectionDataStore();
            builder.RegisterInstance(connectionDataStore);

            // The processor is never resolved by name. GatewayWorker creates it lazily, once the
            // connection data is stored, and it subscribes to the client in its constructor.
            builder.RegisterType<GatewayIncommingMessageProcessor>().AsSelf().SingleInstance();

            // Constructed here, so a wrong argument count throws from the RootBuilder constructor
            // before any container exists.
            builder
                .RegisterInstance(new CommandLineArguments(args))
                .SingleInstance();

            builder
                .RegisterType<Settings>()
                .AsSelf()
                .SingleInstance();

            // Not a single instance, but GatewayWorker is its one consumer and is itself single,
            // so one host is made.
            builder
                .RegisterType<GatewayWorkerSideServicesHost>()
                .AsImplementedInterfaces();

            builder
                .RegisterType<AddressService>()
                .AsSelf()
                .SingleInstance();

            builder
                .RegisterType<GatewayWorker>()
                .AsSelf()
                .SingleInstance();

            builder
                .RegisterType<GatewayMasterSideServicesClient>()
                .AsSelf()
                .SingleInstance();

            builder
                .RegisterType<NetNamedPipeBindingFactory>()
                .AsImplementedInterfaces()
                .SingleInstance();

            // Must be single: the host wraps this object, and its Shutdown event is the one
            // relayed to GatewayWorker.
            builder
                .RegisterType<GatewayWorkerSideServices>()
                .AsSelf()
                .SingleInstance();

            builder
                .RegisterType<MasterHeartbeat>()
                .AsSelf()
                .SingleInstance();

            // The factory runs once, on the first resolution of IMessagingClient, so the store
            // must already hold data by then. Program's factory reads Data.Host and throws
            // otherwise.
            builder
                .Register(c => messagingClientFactory(c.Resolve<ConnectionDataStore>()))
                .SingleInstance();

            // Resolving here constructs GatewayWorker and its dependencies eagerly, except the
            // Lazy processor and the messaging client. The master client, host and heartbeat are
            // created but not started.
            Root = builder.Build().Resolve<GatewayWorker>();
        }
    }
}

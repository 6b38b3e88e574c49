/*
 * Supplies the WCF binding that both pipe clients and the host use. It first tries a named binding
 * configuration called after the runtime class name. If that throws for any reason, it falls back
 * to a transport-secured named-pipe binding with every size quota raised to int.MaxValue.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace CloudStairsGateway.Domain.Wcf
{
    public interface IBindingFactory
    {
        Binding BuildBinding();
    }

    public class NetNamedPipeBindingFactory : IBindingFactory
    {
        public Binding BuildBinding()
        {
            NetNamedPipeBinding binding;

            // GetType gives the runtime type, so a subclass would look up a configuration under
            // its own name.
            var bindingName = GetType().Name;
            try
            {
                binding = new NetNamedPipeBinding(bindingName);
            }
            catch (Exception e)
            {
                Trace.TraceInformation($"Custom binding configuration is not found: {e.Message}");
                binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
                // Quotas at int.MaxValue stop the default limits from rejecting large payloads,
                // long strings or deep nesting.
                binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                binding.ReaderQuotas.MaxDepth = int.MaxValue;
                binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                binding.MaxReceivedMessageSize = int.MaxValue;
                binding.MaxBufferPoolSize = int.MaxValue;
                binding.MaxBufferSize = int.MaxValue;
            }

            return binding;
        }
    }
}

/*
 * Lets a main program and an updater talk over net.tcp with no transport security. WcfServer hosts
 * IUpdateService at the ServerAddress setting plus a name and raises each one-way Update as
 * ParamReceived. WcfClient calls IMainService.ProcessStart at the ClientAddress setting plus a
 * name. Start must run before State or Stop, because host is only created there.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.Threading;

namespace IIpc
{
    [ServiceContract]
    public interface IUpdateService
    {
        /// <summary>
        /// One-way, so the caller goes on once the message is sent, and faults in the ParamReceived
        /// handler are not reported back to it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Update(string installPath, string tempStoragePath, string downloadFile, string kcomPath, string param);
    }

    [ServiceContract]
    public interface IMainService
    {
        [OperationContract]
        void ProcessStart();
    }

    public static class Wcf
    {
        /// <summary>
        /// Server and client share this binding so their settings match.
        /// </summary>
        public static readonly NetTcpBinding Binding = new NetTcpBinding(SecurityMode.None);

        // ServerAddress: where this process listens; ClientAddress: where the other one does
        public static string Address(string key, string name)
        {
            // A key missing from the config reads as null, so the address is then just name.
            return ConfigurationManager.AppSettings[key] + name;
        }
    }

    public class ParamReceivedEventArgs : EventArgs
    {
        public string InstallPath, TempStoragePath, DownloadFile, KcomPath, Param;
    }

    /// <summary>
    /// Single is required because Start passes this existing instance to ServiceHost.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WcfServer : IUpdateService
    {
        private ServiceHost host;

        public string Endpoint { get; private set; }

        public event EventHandler<ParamReceivedEventArgs> ParamReceived;

        public WcfServer(string name)
        {
            Endpoint = Wcf.Address("ServerAddress", name);
        }

        public void Start()
        {
            // host exists only after this call, so Stop or State before Start throw
            // NullReferenceException.
            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IUpdateService), Wcf.Binding, Endpoint);
            host.Open();
        }

        public void Stop()
        {
            host.Close();
        }

        public CommunicationState State()
        {
            return host.State;
        }

        public void Update(string installPath, string tempStoragePath, string downloadFile, string kcomPath, string param)
        {
            // the values may come before the program has subscribed
            SpinWait.SpinUntil(() => ParamReceived != null);
            ParamReceived(this, new ParamReceivedEventArgs { InstallPath = installPath, TempStoragePath = tempStoragePath, DownloadFile = downloadFile, KcomPath = kcomPath, Param = param });
        }
    }

    public class WcfClient
    {
        private readonly string address;

        public WcfClient(string name)
        {
            address = Wcf.Address("ClientAddress", name);
        }

        public void ProcessStart()
        {
            // A new factory is made for each call, and ProcessStart is two-way, so the call blocks
            // until the remote side returns.
            var factory = new ChannelFactory<IMainService>(Wcf.Binding, address);
            factory.CreateChannel().ProcessStart();
            factory.Close();
        }
    }
}
